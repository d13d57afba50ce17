/*
 * Pairs an event identifier with an optional array of per-entity event details.
 */
namespace FendaVia.Influx.ScriptingEngine.Api
{
    public class ApiEventModel
    {
        public Guid EventId { get; set; }

        public ApiEventDetails[]? EventDetails { get; set; }
    }
}
