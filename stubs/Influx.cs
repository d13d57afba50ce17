// Stand-in for the host platform: workspace entities, events and rain events, kept in memory.
using System.Runtime.Serialization;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx
{
    /// <summary>An entity of the workspace, with the scalar series attached to it under a tag.</summary>
    [DataContract(Namespace = "http://schemas.example/influx")]
    public abstract class InfluxEntity : EntityBase
    {
        [JsonProperty] public List<ScalarTimeSeriesMapping> ScalarTimeSeriesMappings { get; set; } = new();

        public IEnumerable<ScalarTimeSeriesMapping> GetAttachedScalarTimeSeriesMappings() => ScalarTimeSeriesMappings;
    }

    public sealed class ScalarTimeSeriesMapping
    {
        public string Tag { get; set; }
        public ScalarTimeSeries TimeSeries { get; set; }
    }
}

namespace FendaVia.Influx.Entities
{
    [DataContract(Namespace = "http://schemas.example/influx")]
    public class Area : InfluxEntity
    {
        [DataMember] public string Code { get; set; }
        [DataMember] public double Surface { get; set; }
    }

    [DataContract(Namespace = "http://schemas.example/influx")]
    public class Asset : InfluxEntity
    {
        [DataMember] public string Code { get; set; }
        [DataMember] public bool InService { get; set; }
    }

    /// <summary>The configuration of a custom event.</summary>
    [DataContract(Namespace = "http://schemas.example/influx")]
    public class UserEventConfiguration : EntityBase
    {
    }

    /// <summary>Attached property holding named values of an entity.</summary>
    public sealed class ExtendedStaticParameters
    {
        public List<StaticParameter> Parameters { get; set; } = new();
    }

    public sealed class StaticParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace FendaVia.Influx.SpecializedRepositories
{
    public sealed class ReturnPeriod
    {
        public TimeSpan AccumulationPeriod { get; set; }
        public double Accumulation { get; set; }
        public string Label { get; set; }
    }

    public sealed class RainEvent
    {
        public long Id { get; set; }
        public Guid EntityId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public TimeSpan? Duration { get; set; }
        public TimeSpan? DryPeriod { get; set; }
        public double? Accumulation { get; set; }
        public double? Intensity { get; set; }
        public List<ReturnPeriod> Accumulations { get; set; } = new();
    }

    public sealed class RainEventQuery
    {
        public RainEventQuery(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }
        public Guid? EntityId { get; set; }
    }

    public interface IRainEventRepository
    {
        IEnumerable<RainEvent> GetRainEvents(RainEventQuery query);
    }

    public sealed class RainEventRepository : IRainEventRepository
    {
        private readonly IReadOnlyList<RainEvent> rainEvents;

        public RainEventRepository(IEnumerable<RainEvent> rainEvents) => this.rainEvents = rainEvents.ToList();

        /// <summary>The events that overlap [start, end], of the entity when one is given.</summary>
        public IEnumerable<RainEvent> GetRainEvents(RainEventQuery query) =>
            rainEvents.Where(r => r.StartTime <= query.End && (r.EndTime ?? DateTime.MaxValue) >= query.Start
                && (query.EntityId is null || r.EntityId == query.EntityId)).OrderBy(r => r.StartTime);
    }
}
