/*
 * Runs scripting models through Host.Run(model, arguments, time) and inspects the returned
 * execution's Success, Errors, RunDirectory and the files written there. Models are either the
 * sample script from the workspace or built inline around a script or /bin/true. Validation is
 * checked separately, through a model's Validate and an ObjectValidationContext that collects
 * messages.
 */
using System.Collections.ObjectModel;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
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
        // Each run leaves these three files in its run directory.
        Assert.All(new[] { "readme.md", "parameters.json", "progress.json" }, f => Assert.True(File.Exists(Path.Combine(execution.RunDirectory, f))));
        var forecastTime = ((ScriptingModelExecution)execution).ForecastTime;
        // Start and end are both the forecast time, so only the sample the script saved at that
        // instant is read.
        var saved = await host.GetJson($"api/models/development/scalardata/{HostFixture.Level}?start={forecastTime:s}Z&end={forecastTime:s}Z&options=Tags");
        Assert.Equal(3.5, (double)saved.Single()["value"]);
        Assert.Equal("source:sample", (string)saved.Single()["tags"][0]);
        // The dispatcher log must show a computation for North level with one sample.
        Assert.Contains(host.Host.ComputeDispatchers.Lines, l => l.Contains("North level") && l.Contains("1 samples"));
        Assert.Equal(0, host.Entity<ScalarTimeSeries>("11111111-0000-0000-0000-000000000003").Samples.Last().Value);
    }

    [Theory]
    [InlineData("scripts/exit3.sh", "exit code '3'")]
    [InlineData("scripts/sleep.sh", "TimeoutException")]
    public void RunFailsOnNonzeroExitAndOnTimeout(string command, string error)
    {
        // Both cases share a one-second timeout; the exit-code script fails on its code, and the
        // sleep script runs past the timeout.
        var model = new ScriptingModel { Name = Path.GetFileNameWithoutExtension(command), CommandLine = command, ExecutionTimeout = TimeSpan.FromSeconds(1) };

        var execution = host.Host.Run(model, null, null);

        Assert.False(execution.Success);
        Assert.Contains(error, execution.Errors);
    }

    [Fact]
    public void ManualRunArgumentsReplaceTheConfiguredOnes()
    {
        var model = new ScriptingModel { Name = "arguments", CommandLine = "scripts/arguments.sh", CommandLineArguments = "configured", ExecutionTimeout = TimeSpan.FromSeconds(30) };

        // The manual arguments replace "configured" entirely; the script writes what it received
        // to arguments.txt, and Trim drops the trailing newline.
        var execution = host.Host.Run(model, "alpha beta", null);

        Assert.True(execution.Success, execution.Errors);
        Assert.Equal("alpha beta", File.ReadAllText(Path.Combine(execution.RunDirectory, "arguments.txt")).Trim());
    }

    [Fact]
    public void OfflineRunWritesItsTimeRoundedToTheMinute()
    {
        var model = new ScriptingModel { Name = "offline", CommandLine = "/bin/true", ExecutionTimeout = TimeSpan.FromSeconds(30) };

        // A time 40 seconds past 6:00 is written as 6:01, so the time is not truncated to the
        // minute.
        var execution = host.Host.Run(model, null, new DateTime(2026, 12, 1, 6, 0, 40, DateTimeKind.Utc));

        Assert.True(execution.Success, execution.Errors);
        var parameters = JObject.Parse(File.ReadAllText(Path.Combine(execution.RunDirectory, "parameters.json")));
        Assert.Equal(new DateTime(2026, 12, 1, 6, 1, 0), (DateTime)parameters["time"]);
    }

    [Fact]
    public void ValidationReportsDuplicateParameterNamesAndUnknownEntityTypes()
    {
        // A fresh context per call keeps the two models' errors apart.
        List<string> Errors(ScriptingModel model)
        {
            var context = new ObjectValidationContext(host.Host.Services.GetRequiredService<IModelMetadata>());
            model.Validate(context);
            return context.Errors;
        }
        var invalid = new ScriptingModel { Name = "invalid", CommandLine = "/bin/true" };
        invalid.Parameters.Add(new ScriptingModelEntityParameter { ParameterName = "assets" });
        invalid.Parameters.Add(new ScriptingModelEntityParameter
        {
            ParameterName = "assets", EntityTypes = new Collection<EntityTypeDefinition> { new() { TypeName = "NoSuchType" } },
        });

        // Errors come in this order, each prefixed "Parameters: ": the unknown type first, then
        // the repeated name.
        Assert.Equal(
            [
                "Parameters: " + string.Format(ScriptingEngineResourcesUI.ErrorEntityTypeDoesntExist, "NoSuchType"),
                "Parameters: " + string.Format(ScriptingEngineResourcesUI.ErrorParameterNameUnicity, "assets"),
            ],
            Errors(invalid));
        // The workspace's sample script gives no errors.
        Assert.Empty(Errors(host.Entity<ScriptingModel>(HostFixture.SampleScript)));
    }
}
