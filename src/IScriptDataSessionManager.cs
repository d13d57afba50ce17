namespace FendaVia.Influx.ScriptingEngine
{
    public interface IScriptDataSessionManager
    {
        ScriptDataSession CreateNewDataSession();
        ScriptDataSession? GetDataSession(string apiKey);
        void RemoveSession(ScriptDataSession session);
    }
}
