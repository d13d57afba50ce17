using FendaVia.Influx.Execution;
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
}
