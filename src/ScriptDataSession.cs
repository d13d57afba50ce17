/*
 * Holds per-script state shared with the data web services: a random API key, the service URLs
 * built from it, the forecast time and a queue of pending time-series changes. Callers record
 * samples with AddTimeSeriesChange. ComputeDependencies then passes each queued change to the
 * compute dispatcher and empties the queue. The constructor does not set the URL properties;
 * AssignDataServiceUrls fills them.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.ScriptingEngine;

/// <summary>
/// Script data session.
/// </summary>
public sealed class ScriptDataSession
{
    #region Private members

    private readonly InfluxExecutionSimulation simulation;
    /// <summary>
    /// Changes stay in arrival order until ComputeDependencies drains them.
    /// </summary>
    private readonly List<DataChange> dataChanges = [];

    #endregion Private members

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptDataSession"/> class.
    /// </summary>
    public ScriptDataSession(InfluxExecutionSimulation simulation)
    {
        this.simulation = simulation;

        // A fresh GUID string for each session. It is the key the session manager uses to look the
        // session up, and it is also part of every data URL.
        ApiKey = Guid.NewGuid().ToString();
        // Copied once from the static query options, so later changes there do not reach this
        // session.
        UDSimulationId = InfluxAsyncQueryOptions.SimulationId;
    }

    #endregion Constructor

    #region Properties

    /// <summary>
    /// Gets the API key.
    /// </summary>
    public string ApiKey { get; private set; }

    public int? UDSimulationId { get; private set; }

    /// <summary>
    /// Gets or sets the forecast time.
    /// </summary>
    public DateTime ForecastTime { get; set; }

    public string ScalarDataUrl { get; set; }

    public string RainEventDataUrl { get; set; }

    public string TableDataUrl { get; set; }

    public string GetLastEventUrl { get; set; }

    public string EventDatasUrl { get; set; }

    public string EventOccurrencesUrl { get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Add time series change.
    /// </summary>
    /// <param name="timeSeries">The time series.</param>
    /// <param name="dataSamples">The change.</param>
    public void AddTimeSeriesChange(ScalarTimeSeries timeSeries, DataSample<double>[] dataSamples)
    {
        dataChanges.Add(new DataChange(timeSeries, dataSamples));
    }

    /// <summary>
    /// Compute the dependencies.
    /// </summary>
    /// <param name="dispatcher">The compute dispatcher.</param>
    public void ComputeDependencies(IComputeDispatcher dispatcher)
    {
        foreach (var d in dataChanges)
        {
            // ForecastTime is read now, not when the change was added, so it must be set before
            // this call.
            dispatcher.AppendObservedAndForecastCompute(
                d.DataSamples,
                ForecastTime,
                d.TimeSeries);
        }

        // A second call with no new changes dispatches nothing.
        dataChanges.Clear();
    }

    internal void AssignDataServiceUrls()
    {
        ScalarDataUrl = GetWebServiceUrl("scalardata");
        RainEventDataUrl = GetWebServiceUrl("rainevents");
        TableDataUrl = GetWebServiceUrl("tabledata");
        GetLastEventUrl = GetWebServiceUrl("event", "last");
        EventDatasUrl = GetWebServiceUrl("event", "event-data");
        EventOccurrencesUrl = GetWebServiceUrl("event", "occurrences");
    }

    internal string GetWebServiceUrl(params string[] fragments)
    {
        // The path always starts with the base path and then the API key, followed by any
        // fragments. A null array adds nothing.
        var listOfStrings = new List<string>() { Consts.ApiDataBaseUrl, ApiKey };
        if (fragments != null)
        {
            listOfStrings.AddRange(fragments);
        }
        return WebServicesUriBuilder.GetWebServiceUrl(
            InfluxEnvironment.ApplicationConfiguration,
            simulation,
            PathHelper.CombineUrl(listOfStrings.ToArray()));
    }

    #endregion Methods

    #region Inner class

    private class DataChange
    {
        #region Constructor

        public DataChange(TimeSeriesBase timeSeries, DataSample<double>[] dataSamples)
        {
            TimeSeries = timeSeries;
            DataSamples = dataSamples;
        }

        #endregion Constructor

        #region Properties

        public TimeSeriesBase TimeSeries
        {
            get;
            private set;
        }

        public DataSample<double>[] DataSamples
        {
            get;
            private set;
        }

        #endregion Properties
    }

    #endregion Inner class
}
