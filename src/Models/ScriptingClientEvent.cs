/*
 * Flattens an Event into a plain snapshot for scripts, keeping its time span, quantification,
 * status id and the count of its occurrences rather than the occurrences themselves.
 */
using FendaVia.Influx.Events;

namespace FendaVia.Influx.ScriptingEngine.Models;

public class ScriptingClientEvent
{
    public ScriptingClientEvent(Event @event)
    {
        StartDate = @event.StartTime;
        EndDate = @event.EndTime;
        NumberOfOccurrences = @event.Occurrences.Count;
        Quantification = @event.Quantification;
        EventStatus = @event.Status.Id;
    }

    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int NumberOfOccurrences { get; set; }
    public double? Quantification { get; set; }
    public byte EventStatus { get; set; }
}
