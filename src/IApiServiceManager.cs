/*
 * Per-API-key operations: get a script data session, check whether a key is a development key, and
 * asynchronously save double samples for a scalar time series.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.ScriptingEngine.Api;

namespace FendaVia.Influx.ScriptingEngine
{
    public interface IApiServiceManager
    {
        ScriptDataSession GetScriptDataSession(string apiKey);
        bool IsDevelopmentApiKey(string apiKey);
        Task SaveDataSamplesAsync(string apikey, ScalarTimeSeries scalarTimeSeries, IEnumerable<ApiDoubleDataSample> dataSamplesQuery, CancellationToken cancellationToken = default);
    }
}
