/*
 * Starts one InfluxHost for the test collection from the workspace.json copied beside the tests.
 * It listens on loopback port 0, so the system picks a free port, uses a fresh temporary data
 * directory, and enables the "development" key. Its output is captured in Output. Tests reach it
 * through Client, whose base address is the host URL, and through GetJson and PostJson, which fail
 * on any non-success status. The constants are the entity ids that the tests share.
 */
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Host;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

/// <summary>One host, started with the module and the example workspace, for the tests that go through it.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    public const string Level = "11111111-0000-0000-0000-000000000001";
    public const string Rain = "11111111-0000-0000-0000-000000000002";
    public const string Table = "11111111-0000-0000-0000-000000000004";
    public const string North = "22222222-0000-0000-0000-000000000001";
    public const string PumpStation = "22222222-0000-0000-0000-000000000002";
    public const string Overflow = "22222222-0000-0000-0000-000000000003";
    public const string HighLevel = "33333333-0000-0000-0000-000000000001";
    public const string SampleScript = "44444444-0000-0000-0000-000000000001";

    public InfluxHost Host { get; private set; }
    public StringWriter Output { get; } = new();
    public HttpClient Client { get; private set; }

    /// <summary>
    /// Guid.Parse throws on an id that is not a GUID.
    /// </summary>
    public T Entity<T>(string id) where T : class => Host.Services.GetRequiredService<IEntityStore>().GetEntity<T>(Guid.Parse(id));

    public async Task<JToken> GetJson(string path)
    {
        var response = await Client.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task<JToken> PostJson(string path, object body)
    {
        var response = await Client.PostAsync(path, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, such as a 204 answer, returns null, because JToken.Parse would throw on
        // it.
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    public async Task InitializeAsync()
    {
        // A new GUID per start keeps each run's data apart from earlier runs.
        var data = Path.Combine(Path.GetTempPath(), "scripting-tests-" + Guid.NewGuid());
        Host = await InfluxHost.StartAsync(Path.Combine(AppContext.BaseDirectory, "workspace.json"),
            ["--urls", "http://127.0.0.1:0", "--DataDirectory", data, "--ScriptingEngine:DevelopmentApiKey", "development"], new ScriptingEngineModule(), TextWriter.Synchronized(Output));
        Client = new HttpClient { BaseAddress = new Uri(Host.BaseUrl) };
    }

    public Task DisposeAsync() => Host.StopAsync();
}

/// <summary>
/// Binds the "host" name to HostFixture, so every class marked with that collection shares one
/// instance.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

[Collection("host")]
public class HostTests(HostFixture host)
{
    [Fact]
    public async Task HostStartsTheModuleAndServesItsApi()
    {
        // Reading with no start or end returns the two Rain values. The captured output must show
        // the module's registration lines.
        var samples = await host.GetJson($"api/models/development/scalardata/{HostFixture.Rain}");

        Assert.Equal([0.2, 4.8], samples.Select(s => (double)s["value"]));
        Assert.Contains("Scripting, container of ScriptingModel", host.Output.ToString());
        Assert.Contains("Script node", host.Output.ToString());
    }
}
