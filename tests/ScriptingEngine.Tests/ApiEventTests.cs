/*
 * Checks the event endpoints: bulk event data, per-entity event data, occurrences, and the last
 * event of an entity. Bodies are anonymous objects that PostJson serializes. Property casing in
 * the answers differs by route: "eventdata" answers PascalCase, while the routes under Events
 * answer camelCase. The occurrences test writes and then reads back, so its steps must stay in
 * that order.
 */
using System.Net;
using Xunit;

namespace FendaVia.Influx.ScriptingEngine.Tests;

[Collection("host")]
public class ApiEventTests(HostFixture host)
{
    private const string Events = "api/models/development/event";

    [Fact]
    public async Task EventDataAnswersOneResponseForEachEntity()
    {
        // Three details for two entities give two responses, so details are grouped by entity.
        var responses = await host.PostJson("api/models/development/eventdata", new
        {
            EventId = HostFixture.HighLevel,
            EventDetails = new object[]
            {
                new { EntityId = HostFixture.North, Time = "2026-12-01T00:00:00Z", Value = 3 },
                new { EntityId = HostFixture.Overflow, Time = "2026-12-01T02:00:00Z", Value = 5 },
                new { EntityId = HostFixture.Overflow, Time = "2026-12-01T03:00:00Z" },
            },
        });

        Assert.Equal(2, responses.Count());
        Assert.All(responses, r => Assert.Equal(0, (int)r["StatusCode"]));
        // The second response's single event starts and ends at 02:00 with one occurrence and
        // quantification 5, so the later detail without a Value adds no occurrence.
        var @event = responses[1]["Events"].Single();
        Assert.Equal((new DateTime(2026, 12, 1, 2, 0, 0), new DateTime(2026, 12, 1, 2, 0, 0)), ((DateTime)@event["StartDate"], (DateTime)@event["EndDate"]));
        Assert.Equal((1, 5.0, 0), ((int)@event["NumberOfOccurrences"], (double)@event["Quantification"], (int)@event["EventStatus"]));
    }

    [Theory]
    [InlineData(HostFixture.North, 8.5)]
    [InlineData("22222222-0000-0000-0000-0000000000ff", null)]
    public async Task EventDataOfAnEntityMakesItsEvent(string entity, double? quantification)
    {
        var response = await host.PostJson($"{Events}/event-data", new[]
        {
            new { EventId = HostFixture.HighLevel, EntityId = entity, EventDatas = new[] { new { Time = "2026-12-05T00:00:00Z", State = true, Value = 8.5 } } },
        });

        Assert.Equal((0, "NO ERROR"), ((int)response["statusCode"], (string)response["statusMsg"]));
        var events = response["events"];
        // HasValues is false for an empty array, which maps to the null expected for the unknown
        // entity.
        Assert.Equal(quantification, events.HasValues ? (double?)events.Last()["quantification"] : null);
    }

    [Fact]
    public async Task OccurrencesMakeTheEventThatLastAnswers()
    {
        var response = await host.PostJson($"{Events}/occurrences", new[]
        {
            new
            {
                EventId = HostFixture.HighLevel, EntityId = HostFixture.PumpStation,
                Occurrences = new[] { new { StartTime = "2026-12-03T00:00:00Z", EndTime = "2026-12-03T01:00:00Z", Quantification = 4.25 } },
            },
        });
        // One occurrence posted gives one event counting one occurrence.
        Assert.Equal(1, (int)response["events"].Single()["numberOfOccurrences"]);

        // Reads back the event just made, with its name, status name and entity name resolved.
        var last = await host.GetJson($"{Events}/last/{HostFixture.HighLevel}/{HostFixture.PumpStation}");

        Assert.Equal(("High level", "New", "Pump station"), ((string)last["eventName"], (string)last["statut"]["name"], (string)last["entityName"]));
        Assert.Equal(4.25, (double)last["occurrences"].Single()["quantification"]);
        // With no event, the answer is 204 and its body is empty; GetJson would fail to parse
        // that, so the raw client is used.
        var none = await host.Client.GetAsync($"{Events}/last/{HostFixture.HighLevel}/{HostFixture.Rain}");
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
    }
}
