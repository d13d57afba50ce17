/*
 * A flat description of one event for a scripting client, built from the entity and event ids, a
 * business entity name and the persisted event information.
 */
using FendaVia.Influx.Events;

namespace FendaVia.Influx.ScriptingEngine.Models;

public class ScriptingClientEventDetails
{
    public ScriptingClientEventDetails(Guid entityId, Guid eventId, string businessEntityName, IEventPersistenceInfo @event)
    {
        EntityId = entityId;
        EntityName = businessEntityName;
        EventId = eventId;
        // If FromId returns null, EventName stays null instead of throwing.
        EventName = EventDefinition.FromId(eventId)?.Name;
        // Only the status is converted, from the stored status id. The other event values are
        // copied across as given.
        Statut = EventStatus.FromId(@event.StatusId);
        DetectedTime = @event.DetectedTime;
        StartDate = @event.StartTime;
        EndDate = @event.EndTime;
        Quantification = @event.Quantification;
        Severity = @event.Severity;
        Occurrences = @event.Occurrences;
    }

    public Guid EventId { get; set; }
    public string EventName { get; set; }
    public Guid EntityId { get; set; }
    public string EntityName { get; set; }
    public DateTime DetectedTime { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public EventStatus Statut { get; set; }
    public double Quantification { get; set; }
    public EventSeverity Severity { get; set; }

    public IReadOnlyCollection<EventOccurrence> Occurrences { get; set; }
}
