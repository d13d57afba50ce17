// Stand-in for the host platform: events made from data or occurrences, kept in memory.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Events;

/// <summary>The definition of an event; FromId finds a registered one.</summary>
public sealed class EventDefinition
{
    private static readonly List<EventDefinition> Registered = new();

    public EventDefinition(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }

    public static void Register(EventDefinition definition)
    {
        lock (Registered)
        {
            Registered.RemoveAll(d => d.Id == definition.Id);
            Registered.Add(definition);
        }
    }

    public static EventDefinition? FromId(Guid id)
    {
        lock (Registered)
        {
            return Registered.Find(d => d.Id == id);
        }
    }
}

public sealed class EventStatus
{
    public static readonly EventStatus New = new(0, nameof(New));
    public static readonly EventStatus DetectionInProgress = new(1, nameof(DetectionInProgress));
    public static readonly EventStatus Confirmed = new(2, nameof(Confirmed));

    private EventStatus(byte id, string name)
    {
        Id = id;
        Name = name;
    }

    public byte Id { get; }
    public string Name { get; }

    public static EventStatus FromId(byte id) => new[] { New, DetectionInProgress, Confirmed }.Single(s => s.Id == id);
}

public enum EventSeverity
{
    None,
}

public enum EventSource
{
    Automatic,
}

public enum ThresholdLevel
{
    None,
}

public sealed class EventOccurrence
{
    public EventOccurrence(EventSource source, DateTime startTime, DateTime endTime)
    {
        Source = source;
        StartTime = startTime;
        EndTime = endTime;
    }

    public EventSource Source { get; }
    public DateTime StartTime { get; }
    public DateTime EndTime { get; }
    public double Quantification { get; set; }
}

/// <summary>One value of event data at a time; an empty one holds no value.</summary>
public sealed class EventData
{
    public DateTime Time { get; private init; }
    public double? Value { get; private init; }
    public object ContextualData { get; set; }

    public static EventData Create(DateTime time, double value) => new() { Time = time, Value = value };

    public static EventData CreateEmpty(DateTime time) => new() { Time = time };
}

public static class EventOccurrenceExtensions
{
    public static List<EventData> ToEventData(this IEnumerable<EventOccurrence> occurrences) =>
        occurrences.Select(o => EventData.Create(o.StartTime, o.Quantification)).ToList();
}

public interface IEventPersistenceInfo
{
    byte StatusId { get; }
    DateTime DetectedTime { get; }
    DateTime StartTime { get; }
    DateTime EndTime { get; }
    double Quantification { get; }
    EventSeverity Severity { get; }
    IReadOnlyCollection<EventOccurrence> Occurrences { get; }
}

public sealed class Event : IEventPersistenceInfo
{
    public Guid Id { get; } = Guid.NewGuid();
    public EventDefinition Definition { get; init; }
    public EntityBase Entity { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public DateTime DetectedTime { get; init; }
    public List<EventOccurrence> Occurrences { get; init; } = new();
    public double Quantification { get; init; }
    public EventStatus Status { get; set; } = EventStatus.New;
    public EventSeverity Severity { get; init; }
    public byte StatusId => Status.Id;

    IReadOnlyCollection<EventOccurrence> IEventPersistenceInfo.Occurrences => Occurrences;
}

public sealed class EventQuery
{
    public List<EventDefinition> Definitions { get; } = new();
    public List<EntityBase> Entities { get; } = new();
    public List<EventStatus> Status { get; } = new();
}

public interface IEventRepository
{
    IReadOnlyList<Event> Events { get; }

    /// <summary>Stores the event in place of the active event of the same definition and entity.</summary>
    void SaveActive(Event @event);
}

public interface IEventManager
{
    Event[] Get(EventQuery query);

    IEnumerable<Event> GetList(EventQuery query);
}

public interface IEventWorkflowManager
{
}

public interface IEventManagerConfiguration
{
    IEnumerable<IEventGenerator> Generators { get; }
}

public interface IEventGenerator
{
    EventInstance GetEventInstanceByDefinition(EventDefinition definition, EntityBase entity);
}

/// <summary>A definition bound to the entity where its events are made.</summary>
public sealed class EventInstance
{
    public EventInstance(EventDefinition definition, EntityBase entity)
    {
        Definition = definition;
        Entity = entity;
    }

    public EventDefinition Definition { get; }
    public EntityBase Entity { get; private set; }

    public void ChangeAttachedEntity(EntityBase entity) => Entity = entity;
}

public sealed class EventRepository : IEventRepository
{
    private readonly List<Event> events = new();

    public IReadOnlyList<Event> Events { get { lock (events) { return events.ToList(); } } }

    public void SaveActive(Event @event)
    {
        var active = new[] { EventStatus.New, EventStatus.DetectionInProgress, EventStatus.Confirmed };
        lock (events)
        {
            events.RemoveAll(e => e.Definition.Id == @event.Definition.Id && e.Entity == @event.Entity && active.Contains(e.Status));
            events.Add(@event);
        }
    }
}

/// <summary>Answers queries from the repository, in start-time order.</summary>
public sealed class EventManager : IEventManager
{
    private readonly IEventRepository repository;

    public EventManager(IEventRepository repository) => this.repository = repository;

    public Event[] Get(EventQuery query) => GetList(query).ToArray();

    public IEnumerable<Event> GetList(EventQuery query) =>
        repository.Events.Where(e => (query.Definitions.Count == 0 || query.Definitions.Any(d => d?.Id == e.Definition.Id))
                && (query.Entities.Count == 0 || query.Entities.Contains(e.Entity))
                && (query.Status.Count == 0 || query.Status.Contains(e.Status)))
            .OrderBy(e => e.StartTime);
}

public sealed class EventWorkflowManager : IEventWorkflowManager
{
}

public sealed class EventManagerConfiguration : IEventManagerConfiguration, IEventGenerator
{
    public IEnumerable<IEventGenerator> Generators => [this];

    public EventInstance GetEventInstanceByDefinition(EventDefinition definition, EntityBase entity) => new(definition, entity);
}

public sealed class EventDataGeneratorContext
{
    public EventDataGeneratorContext(IEventManager eventManager, IEventRepository eventRepository, IEventWorkflowManager workflowManager,
        CancellationToken cancellationToken, List<TimeSeriesDataSamplesChange> changes)
    {
        EventRepository = eventRepository;
        CancellationToken = cancellationToken;
    }

    public IEventRepository EventRepository { get; }
    public CancellationToken CancellationToken { get; }
}

/// <summary>Makes the event of an instance from its data or occurrences, and stores it as the active one.</summary>
public sealed class EventComputeManager
{
    private readonly EventDataGeneratorContext context;

    public EventComputeManager(EventDataGeneratorContext context, IEventGenerator generator) => this.context = context;

    public IEnumerable<Event> ProcessEventData(EventInstance instance, List<EventData> data)
    {
        var valued = data.Where(d => d.Value.HasValue).OrderBy(d => d.Time).ToList();
        return Save(instance, valued.Select(d => new EventOccurrence(EventSource.Automatic, d.Time, d.Time) { Quantification = d.Value!.Value }).ToList());
    }

    public IEnumerable<Event> ProcessOccurencesData(EventInstance instance, List<EventData> data, List<EventOccurrence> occurrences) =>
        Save(instance, occurrences.OrderBy(o => o.StartTime).ToList());

    private IEnumerable<Event> Save(EventInstance instance, List<EventOccurrence> occurrences)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (occurrences.Count == 0)
        {
            return [];
        }

        var @event = new Event
        {
            Definition = instance.Definition,
            Entity = instance.Entity,
            StartTime = occurrences.Min(o => o.StartTime),
            EndTime = occurrences.Max(o => o.EndTime),
            DetectedTime = DateTime.UtcNow,
            Occurrences = occurrences,
            Quantification = occurrences.Max(o => o.Quantification),
        };
        context.EventRepository.SaveActive(@event);
        return [@event];
    }
}
