namespace FendaVia.Influx.ScriptingEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Execution;
    using FendaVia.Influx.TimeSeries;
    using Microsoft.Extensions.Configuration;

    /// <summary>
    /// Default implementation of IApiServiceManager
    /// </summary>
    public sealed class ApiServiceManager : IApiServiceManager
    {
        /// <summary>
        /// The scripting engine data session manager
        /// </summary>
        private readonly IScriptDataSessionManager scriptSessionManager;

        /// <summary>
        /// The simulation
        /// </summary>
        private readonly InfluxExecutionSimulation simulation;

        /// <summary>
        /// The development API key, or null when the setting does not name one
        /// </summary>
        private readonly string developmentApiKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiServiceManager"/> class.
        /// </summary>
        /// <param name="scriptSessionManager">The scripting engine data session manager.</param>
        /// <param name="influxContext">The influx context.</param>
        /// <param name="configuration">The configuration, which may name the development API key.</param>
        public ApiServiceManager(
            IScriptDataSessionManager scriptSessionManager, IInfluxContext influxContext, IConfiguration configuration)
        {
            this.scriptSessionManager = scriptSessionManager;
            this.simulation = influxContext.Simulation;
            // The configuration indexer gives null when the setting is absent, and a null key
            // never matches in IsDevelopmentApiKey.
            this.developmentApiKey = configuration[Consts.DevelopmentApiKeySetting];
        }

        /// <summary>
        /// Gets the script data session.
        /// </summary>
        /// <param name="apiKey">The API key.</param>
        /// <returns>A <see cref="ScriptDataSession"/>.</returns>
        public ScriptDataSession GetScriptDataSession(string apiKey)
        {
            // A development key skips the session manager and never calls SetSimulation, so it
            // works without any stored session.
            if (this.IsDevelopmentApiKey(apiKey))
            {
                // A new session is built on every call over the shared simulation, with its
                // forecast time set to today's UTC midnight.
                return new ScriptDataSession(this.simulation)
                {
                    ForecastTime = DateTime.UtcNow.Date,
                };
            }

            // The session is fetched first because the simulation to select comes from its
            // UDSimulationId.
            var session = this.scriptSessionManager.GetDataSession(apiKey);
            InfluxAsyncQueryOptions.SetSimulation(session.UDSimulationId);
            return session;
        }

        /// <summary>
        /// Tells whether the key is the development API key that the setting names.
        /// </summary>
        /// <param name="apiKey">The API key.</param>
        /// <returns>True for the development API key; always false when the setting names none.</returns>
        public bool IsDevelopmentApiKey(string apiKey)
        {
            // apiKey must not be null. Comparing with a null setting gives false, so without the
            // setting every key is an ordinary key. Case is ignored: "ABC" matches "abc".
            return apiKey.Equals(this.developmentApiKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves the data samples.
        /// </summary>
        /// <param name="apikey">The active apikey.</param>
        /// <param name="scalarTimeSeries">The scalar time series.</param>
        /// <param name="dataSamplesQuery">The data samples query.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> for monitoring asynchronous cancellation requests.</param>
        /// <returns>A <see cref="Task"/>.</returns>
        public async Task SaveDataSamplesAsync(string apikey, ScalarTimeSeries scalarTimeSeries, IEnumerable<ApiDoubleDataSample> dataSamplesQuery, CancellationToken cancellationToken = default)
        {
            // Empty input returns before a session is resolved, so there is no SetSimulation call
            // and no save. A deferred query is enumerated here and again in the loop.
            if (!dataSamplesQuery.Any())
            {
                return;
            }

            // The session is resolved before building samples, so an ordinary key selects its
            // simulation ahead of the save.
            var session = this.GetScriptDataSession(apikey);
            var dataSamples = new List<DataSample<double>>();
            foreach (var apiDataSample in dataSamplesQuery)
            {
                // A sample without a value becomes a missing sample at its time. Validity, status,
                // quality and tags below still apply to it.
                var builder = apiDataSample.Value.HasValue
                    ? InfluxDataSampleHelper.CreateRawBuilder(
                        apiDataSample.Time,
                        apiDataSample.Value.Value,
                        true)
                    : InfluxDataSampleHelper.CreateMissingBuilder<double>(apiDataSample.Time);

                builder.WithValidity(apiDataSample.IsValid);

                // A null or empty status leaves the builder's status unset. Whitespace-only text
                // reaches the parser and maps to Raw.
                if (!string.IsNullOrEmpty(apiDataSample.Status))
                {
                    // This may throw NotSupportedException, which stops the whole batch before
                    // anything is saved.
                    builder.WithStatus(ParseDataSamplesStatus(apiDataSample.Status));
                }

                if (apiDataSample.Quality.HasValue)
                {
                    builder.WithQuality(apiDataSample.Quality.Value);
                }

                if (apiDataSample.Tags != null)
                {
                    foreach (var tag in apiDataSample.Tags)
                    {
                        builder.WithTag(tag);
                    }
                }

                dataSamples.Add(builder);
            }

            // The save runs before the change is recorded, so a failed save leaves no change in
            // the session.
            await scalarTimeSeries.Source.SaveDataSamplesAsync(dataSamples, session.ForecastTime).ConfigureAwait(false);
            // ToArray hands the session its own array rather than this list.
            session.AddTimeSeriesChange(scalarTimeSeries, dataSamples.ToArray());
        }

        /// <summary>
        /// Parses the data samples status.
        /// </summary>
        /// <param name="status">The status to parse.</param>
        /// <returns>A <see cref="DataSampleStatus"/>.</returns>
        /// <exception cref="NotSupportedException">
        /// Status '" + status + "' not supported.
        /// or
        /// Status '" + status + "' not allowed, reserved.
        /// </exception>
        private static DataSampleStatus ParseDataSamplesStatus(string status)
        {
            // Null, empty or whitespace status maps to Raw. Matching ignores case, so "estimated"
            // gives Estimated.
            if (!string.IsNullOrWhiteSpace(status))
            {
                if (status.Equals("Raw", StringComparison.OrdinalIgnoreCase))
                {
                    return DataSampleStatus.Raw;
                }

                if (status.Equals("Estimated", StringComparison.OrdinalIgnoreCase))
                {
                    return DataSampleStatus.Estimated;
                }

                if (status.Equals("Reconstructed", StringComparison.OrdinalIgnoreCase))
                {
                    return DataSampleStatus.Reconstructed;
                }

                // "User" is recognised but rejected with its own message, unlike unknown text.
                if (status.Equals("User", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("Status '" + status + "' not allowed, reserved.");
                }

                // Any other text, such as "Final", is rejected.
                throw new NotSupportedException("Status '" + status + "' not supported.");
            }

            return DataSampleStatus.Raw;
        }
    }
}
