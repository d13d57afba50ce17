/*
 * Client data tied to both an entity identifier and an event identifier.
 */
namespace FendaVia.Influx.ScriptingEngine.Models
{
    public interface IClientData
    {
        Guid EntityId { get; set; }

        Guid EventId { get; set; }
    }
}
