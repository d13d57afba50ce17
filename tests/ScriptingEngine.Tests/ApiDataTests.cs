/*
 * Checks the scalar-data, table-data and rain-event endpoints of the host that the shared fixture
 * starts, always through the "development" key path segment. Reads go through GetJson, which fails
 * the test on any non-success status. The error cases use the raw client so they can inspect the
 * status code and the body. Every class in the "host" collection shares one host, so samples one
 * test writes can be seen by another; the save test therefore puts each case at its own sample
 * time.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

/// <summary>
/// Joining the "host" collection makes xUnit inject the single shared HostFixture through the
/// primary constructor and run these tests one after another with the collection's other classes.
/// </summary>
[Collection("host")]
public class ApiDataTests(HostFixture host)
{
    /// <summary>
    /// A const because it is also passed as an InlineData argument, and attribute arguments must be
    /// compile-time constants.
    /// </summary>
    private const string Day = "start=2026-12-01T00:00:00Z&end=2026-12-02T00:00:00Z";

    /// <summary>
    /// The expected arrays show how type picks samples: an empty type and "Observed" give the same
    /// three values, "best" adds 2.75 after them, and "LastForecast" gives only 2.75.
    /// </summary>
    [Theory]
    [InlineData("", new[] { 1.5, 2.0, double.NaN })]
    [InlineData("Observed", new[] { 1.5, 2.0, double.NaN })]
    [InlineData("best", new[] { 1.5, 2.0, double.NaN, 2.75 })]
    [InlineData("LastForecast", new[] { 2.75 })]
    public async Task ScalarDataTypeSelectsTheSamples(string type, double[] values)
    {
        var samples = await host.GetJson($"api/models/development/scalardata/{HostFixture.Level}?{Day}&type={type}");

        // A null "value" becomes NaN so it fits a double array; double.Equals treats NaN as equal
        // to NaN, so the third sample must carry a null value for the assertion to pass.
        Assert.Equal(values, samples.Select(s => (double?)s["value"] ?? double.NaN));
    }

    /// <summary>
    /// Options are separated by semicolons; only the "estimated" record depends on Status being
    /// asked for.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("Tags;Status", true)]
    public async Task ScalarDataOptionsAddThePerStatusRecords(string options, bool advanced)
    {
        var samples = await host.GetJson($"api/models/development/scalardata/{HostFixture.Level}?{Day}&options={options}");

        // The JObject indexer returns null for an absent property, so false means the second
        // sample has no "estimated" member at all.
        Assert.Equal(advanced, samples[1]["estimated"] != null);
        // Status and the first tag are asserted for both cases, so they are answered even when
        // options is empty.
        Assert.Equal("estimated", (string)samples[1]["status"]);
        Assert.Equal("sensor:L1", (string)samples[0]["tags"][0]);
    }

    /// <summary>
    /// Each bad request gets status 500 and a message in the body instead of samples: an
    /// unsupported type, an unsupported option, an id with no series, and an id that is not a GUID.
    /// An unknown option is reported with the same "type" wording.
    /// </summary>
    [Theory]
    [InlineData($"scalardata/{HostFixture.Level}?type=Forecast", "The type 'Forecast' is not supported.")]
    [InlineData($"scalardata/{HostFixture.Level}?options=Tags;Flags", "The type 'Flags' is not supported.")]
    [InlineData("scalardata/11111111-0000-0000-0000-0000000000ff", "not found")]
    [InlineData("scalardata/not-a-guid", "not a valid identifier")]
    public async Task ScalarDataAnswersAnErrorNotSamples(string path, string message)
    {
        // Uses the raw client, because GetJson would throw on the 500 before the body could be
        // checked.
        var response = await host.Client.GetAsync($"api/models/development/{path}");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A null status is stored as "raw" and "Reconstructed" as "reconstructed", while "User" and
    /// "Checked" are refused with the expected text in the error body.
    /// </summary>
    [Theory]
    [InlineData(1, null, "raw")]
    [InlineData(2, "Reconstructed", "reconstructed")]
    [InlineData(3, "User", "not allowed, reserved")]
    [InlineData(4, "Checked", "not supported")]
    public async Task SaveWithARunKeyStoresSamplesWithStatusAndTags(int minute, string? status, string expected)
    {
        // A fresh session gives an ApiKey that replaces "development" in the post path.
        // ForecastTime is set first because the sample time is derived from it: minute 2 puts the
        // sample two minutes before it.
        var session = host.Host.Services.GetRequiredService<IScriptDataSessionManager>().CreateNewDataSession();
        session.ForecastTime = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var time = session.ForecastTime.AddMinutes(-minute);

        // The JSON is built by hand so that status can be a literal null; the "s" format has no
        // offset, so "Z" is appended to mark UTC.
        var response = await host.Client.PostAsync($"api/models/{session.ApiKey}/scalardata/{HostFixture.Level}", new StringContent(
            $"[{{\"time\":\"{time:s}Z\",\"value\":7,\"status\":{(status is null ? "null" : $"\"{status}\"")},\"tags\":[\"origin:test\",\"checked\"]}}]",
            System.Text.Encoding.UTF8, "application/json"));

        // Start and end are both the sample time, so only that instant is read back. The read runs
        // before the branch, so refused cases can also show that nothing was stored.
        var saved = await host.GetJson($"api/models/development/scalardata/{HostFixture.Level}?start={time:s}Z&end={time:s}Z&options=Tags");
        if (response.IsSuccessStatusCode)
        {
            Assert.Equal(expected, (string)saved.Single()["status"]);
            Assert.Equal(["origin:test", "checked"], saved.Single()["tags"].Select(t => (string)t));
        }
        else
        {
            Assert.Contains(expected, await response.Content.ReadAsStringAsync());
            // A refused save leaves no sample at that time.
            Assert.Empty(saved);
        }
    }

    [Fact]
    public async Task SaveToASeriesWithoutTimeSourceIsRefused()
    {
        // Only the body is checked here, not the status code; the refusal names the missing time
        // source of the Rain series.
        var response = await host.Client.PostAsync($"api/models/development/scalardata/{HostFixture.Rain}",
            new StringContent("[{\"time\":\"2026-12-01T05:00:00Z\",\"value\":9}]", System.Text.Encoding.UTF8, "application/json"));

        Assert.Contains("Time source", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TableDataAnswersTheRows()
    {
        var samples = await host.GetJson($"api/models/development/tabledata/{HostFixture.Table}?{Day}");

        // The single answer's value is a nested array; [1][1] is the second cell of the second
        // row.
        Assert.Equal(9.75, (double)samples.Single()["value"][1][1]);
    }

    /// <summary>
    /// The whole day without an entity finds one event, and so does a half hour with North.
    /// Starting at 03:00 finds none, so the event lies earlier; the pump station owns none.
    /// </summary>
    [Theory]
    [InlineData(Day, "", 1)]
    [InlineData("start=2026-12-01T01:00:00Z&end=2026-12-01T01:30:00Z", $"&entity={HostFixture.North}", 1)]
    [InlineData("start=2026-12-01T03:00:00Z&end=2026-12-02T00:00:00Z", "", 0)]
    [InlineData(Day, $"&entity={HostFixture.PumpStation}", 0)]
    public async Task RainEventsAreFilteredByTimeAndEntity(string range, string entity, int count)
    {
        var events = await host.GetJson($"api/models/development/rainevents?{range}{entity}");

        Assert.Equal(count, events.Count());
        // Assert.All passes on an empty list, so the zero-count cases are checked only by the
        // count.
        Assert.All(events, e => Assert.Equal("T2", (string)e["Accumulations"][0]["name"]));
    }
}
