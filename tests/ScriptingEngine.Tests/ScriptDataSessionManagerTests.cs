/*
 * Exercises the session manager and ApiServiceManager directly, without the host, each built on a
 * new InfluxContext. A session is found by its ApiKey until it is removed; after that the lookup
 * throws, naming the key. The "development" key is answered only when the configuration setting
 * names it.
 */
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

public class ScriptDataSessionManagerTests
{
    [Fact]
    public void SessionIsFoundByItsKeyUntilRemoved()
    {
        var manager = new ScriptDataSessionManager(new InfluxContext());
        var session = manager.CreateNewDataSession();

        Assert.Same(session, manager.GetDataSession(session.ApiKey));

        manager.RemoveSession(session);
        var error = Assert.Throws<InvalidOperationException>(() => manager.GetDataSession(session.ApiKey));
        Assert.Equal($"Invalid API key '{session.ApiKey}'.", error.Message);
    }

    [Fact]
    public void DevelopmentKeyIsAnsweredOnlyWhereTheSettingNamesIt()
    {
        ApiServiceManager Manager(string key) => new(new ScriptDataSessionManager(new InfluxContext()), new InfluxContext(),
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ScriptingEngine:DevelopmentApiKey"] = key }).Build());

        Assert.NotNull(Manager("development").GetScriptDataSession("development"));
        // With the setting null, "development" is treated like any unknown key and refused.
        Assert.Throws<InvalidOperationException>(() => Manager(null).GetScriptDataSession("development"));
    }
}
