using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using FendaVia.Influx.ScriptingEngine.Api;

namespace FendaVia.Influx.ScriptingEngine;

/// <summary>
/// Creates, finds and drops per-run data sessions by API key.
/// </summary>
public interface IScriptDataSessionManager
{
    /// <summary>
    /// Create a new data session.
    /// </summary>
    /// <returns>The new session.</returns>
    public ScriptDataSession CreateNewDataSession();

    /// <summary>
    /// Get the data session based on its API key.
    /// </summary>
    /// <param name="apiKey">The API key.</param>
    /// <exception cref="InvalidOperationException">If apiKey does not exist.</exception>
    /// <returns>The data session.</returns>
    public ScriptDataSession GetDataSession(string apiKey);

    /// <summary>
    /// Remove the given session.
    /// </summary>
    /// <param name="session">The session.</param>
    public void RemoveSession(ScriptDataSession session);
}

public sealed class ScriptDataSessionManager : IScriptDataSessionManager
{
    #region Private members

    private readonly IInfluxContext context;
    /// <summary>
    /// Sessions live only in memory. Every access locks on this dictionary.
    /// </summary>
    private readonly Dictionary<string, ScriptDataSession> sessions = [];

    #endregion Private members

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptDataSessionManager"/> class.
    /// </summary>
    public ScriptDataSessionManager(IInfluxContext context)
    {
        this.context = context;
    }

    #endregion Constructor

    #region Methods

    public ScriptDataSession CreateNewDataSession()
    {
        lock (sessions)
        {
            var s = new ScriptDataSession(context.Simulation);
            // Dictionary.Add throws on a duplicate key. Keys here are fresh GUIDs.
            sessions.Add(s.ApiKey, s);
            return s;
        }
    }

    public ScriptDataSession GetDataSession(string apiKey)
    {
        lock (sessions)
        {
            // A null apiKey makes TryGetValue throw ArgumentNullException instead of the
            // InvalidOperationException below.
            if (sessions.TryGetValue(apiKey, out var session))
            {
                return session;
            }
        }

        // Thrown for unknown keys and for keys of removed sessions.
        throw new InvalidOperationException(StringHelper.FormatCurrentCulture(ScriptingModelResources.InvalidApiKey, apiKey));
    }

    public void RemoveSession(ScriptDataSession session)
    {
        lock (sessions)
        {
            // Removing an absent key does nothing. A null session throws.
            sessions.Remove(session.ApiKey);
        }
    }

    #endregion Methods
}
