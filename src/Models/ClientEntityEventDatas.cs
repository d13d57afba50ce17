/*
 * Data shapes exchanged with script clients: timed samples and occurrence intervals, each set tied
 * to one event and one entity. Only the sample form converts itself to the API event model.
 */
using FendaVia.Influx.ScriptingEngine.Api;

namespace FendaVia.Influx.ScriptingEngine.Models;

public class ClientEntityEventDatas : IClientData
{
    public Guid EventId { get; set; }
    public Guid EntityId { get; set; }
    public ClientEventData[] EventDatas { get; set; }
    public ApiEventModel ToApiEventModel()
    {
        return new ApiEventModel
        {
            EventId = EventId,
            EventDetails = [.. EventDatas.Select(i => new ApiEventDetails { EntityId = EntityId, Time = i.Time, Value = i.Value })]
        };
    }
}

public class ClientEventData
{
    public DateTime Time { get; set; }
    public bool State { get; set; }
    public double? Value { get; set; }
}

public class ClientEntityOccurrences:IClientData
{
    public Guid EventId { get; set; }
    public Guid EntityId { get; set; }
    public ClientOccurrence[] Occurrences { get; set; }
}

public class ClientOccurrence
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public double? Quantification { get; set; }
}
