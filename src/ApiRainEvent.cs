/*
 * Copies a rain event from the repository into a data contract for scripts: its identity, start
 * and end times, duration, dry period, total accumulation and intensity. Each of the event's
 * return periods becomes a nested contract in a list. Apart from the accumulation, intensity and
 * list fields, the properties can only be set inside the class, here by the copying constructor.
 */
namespace FendaVia.Influx.ScriptingEngine;

using System.Runtime.Serialization;
using SpecializedRepositories;

[DataContract(Name = "RainEvent", Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
public class ApiRainEvent
{
    public ApiRainEvent()
    {
    }

    public ApiRainEvent(RainEvent rainEvent)
    {
        Id = rainEvent.Id;
        EntityId = rainEvent.EntityId;
        StartTime = rainEvent.StartTime;
        EndTime = rainEvent.EndTime;
        Duration = rainEvent.Duration;
        DryPeriod = rainEvent.DryPeriod;
        Accumulation = rainEvent.Accumulation;
        Intensity = rainEvent.Intensity;
        // Each return period is wrapped in its own contract, and the new list keeps the source
        // order.
        Accumulations = rainEvent.Accumulations
            .Select(e => new ApiRainEventReturnPeriod(e)).ToList();
    }

    [DataMember(Name = "id")]
    public long Id { get; private set; }

    [DataMember(Name = "entityId")]
    public Guid EntityId { get; private set; }

    [DataMember(Name = "startTime")]
    public DateTime StartTime { get; private set; }

    /// <summary>
    /// End time, duration and dry period are nullable and are copied as given, so any of them can
    /// be null.
    /// </summary>
    [DataMember(Name = "endTime")]
    public DateTime? EndTime { get; private set; }

    [DataMember(Name = "duration")]
    public TimeSpan? Duration { get; private set; }

    [DataMember(Name = "dryPeriod")]
    public TimeSpan? DryPeriod { get; private set; }

    [DataMember(Name = "accumulation")]
    public double? Accumulation { get; set; }

    [DataMember(Name = "intensity")]
    public double? Intensity { get; set; }

    /// <summary>
    /// No Name is given, so this member serializes under its property name "Accumulations", unlike
    /// the camel-case names around it.
    /// </summary>
    [DataMember]
    public List<ApiRainEventReturnPeriod> Accumulations { get; set; }
}
