/*
 * Carries a numeric status code, a status message and a list of scripting client events.
 */
namespace FendaVia.Influx.ScriptingEngine.Api
{
    using FendaVia.Influx.ScriptingEngine.Models;

    public class ApiEventResponse
    {
        public int StatusCode { get; set; }
        public string StatusMsg { get; set; }
        public List<ScriptingClientEvent> Events { get; set; }
    }
}
