using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

[Collection("host")]
public class ScriptingModelRunTests(HostFixture host)
{
    [Fact]
    public async Task RunSavesTheScriptSamplesAndSucceeds()
    {
        var model = host.Entity<ScriptingModel>(HostFixture.SampleScript);

        var execution = host.Host.Run(model, null, null);

        Assert.True(execution.Success, execution.Errors);
        Assert.All(new[] { "readme.md", "parameters.json", "progress.json" }, f => Assert.True(File.Exists(Path.Combine(execution.RunDirectory, f))));
        var forecastTime = ((ScriptingModelExecution)execution).ForecastTime;
        var saved = await host.GetJson($"api/models/development/scalardata/{HostFixture.Level}?start={forecastTime:s}Z&end={forecastTime:s}Z&options=Tags");
        Assert.Equal(3.5, (double)saved.Single()["value"]);
        Assert.Equal("source:sample", (string)saved.Single()["tags"][0]);
        Assert.Contains(host.Host.ComputeDispatchers.Lines, l => l.Contains("North level") && l.Contains("1 samples"));
        Assert.Equal(0, host.Entity<ScalarTimeSeries>("11111111-0000-0000-0000-000000000003").Samples.Last().Value);
    }

    [Theory]
    [InlineData("scripts/exit3.sh", "exit code '3'")]
    [InlineData("scripts/sleep.sh", "TimeoutException")]
    public void RunFailsOnNonzeroExitAndOnTimeout(string command, string error)
    {
        var model = new ScriptingModel { Name = Path.GetFileNameWithoutExtension(command), CommandLine = command, ExecutionTimeout = TimeSpan.FromSeconds(1) };

        var execution = host.Host.Run(model, null, null);

        Assert.False(execution.Success);
        Assert.Contains(error, execution.Errors);
    }
}
