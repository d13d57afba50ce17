/*
 * Holds one entity's value at a specific time; the value may be absent.
 */
namespace FendaVia.Influx.ScriptingEngine.Api
{
    public class ApiEventDetails
    {
        public Guid EntityId { get; set; }

        public DateTime Time { get; set; }

        public double? Value { get; set; }
    }
}
