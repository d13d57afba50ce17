/*
 * Serves HTTP endpoints for scripting clients, each identified by an API key in the route. The
 * endpoints read scalar and table time-series samples, rain events, the last event of a definition
 * and entity JSON, and they write scalar samples, event data and event occurrences. Most actions
 * first resolve the key with GetScriptDataSession, and sample reads use the session's ForecastTime
 * for last-forecast queries. Event writes gather the target entities and load their active events
 * in one query. For each entity they merge the client values into the existing occurrence data by
 * time, then run that data through every configured generator with EventComputeManager.
 */
namespace FendaVia.Influx.ScriptingEngine;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.ScriptingEngine.Api;
using FendaVia.Influx.ScriptingEngine.Models;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.TimeSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
///  <see cref="ApiServiceController"/> implements all the request that can be done by the global and local model engine controllers.
/// </summary>
[AllowAnonymous]
[Route(Consts.ApiDataBaseUrl)]
[NewtonsoftJsonConvention]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class ApiServiceController : ControllerBase
{
    /// <summary>
    /// Injected collaborators are held for the controller's lifetime; apiServiceManager resolves
    /// API keys to script sessions and performs scalar sample saves.
    /// </summary>
    private readonly IApiServiceManager apiServiceManager;
    private readonly IEntityStore entityStore;
    private readonly IEventManager eventManager;
    private readonly IEventManagerConfiguration eventManagerConfiguration;
    private readonly IEventRepository eventRepository;
    private readonly IEventWorkflowManager eventWorkflowManager;
    private readonly ILogger<ApiServiceController> logger;
    private readonly IModelMetadata modelMetadata;
    private readonly JsonSerializerSettings serializerSettings;
    private readonly IRainEventRepository rainEventRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApiServiceController"/> class.
    /// </summary>
    /// <param name="eventManager">The event manager.</param>
    /// <param name="eventManagerConfiguration">The event manager configuration.</param>
    /// <param name="eventRepository">The event repository.</param>
    /// <param name="eventWorkflowManager">The event workflow manager.</param>
    /// <param name="entityStore">The entity store.</param>
    /// <param name="rainEventRepository">The rain event repository.</param>
    /// <param name="apiServiceManager">The api service manager.</param>
    /// <param name="modelMetadata">The metadata.</param>
    /// <param name="logger">The logger.</param>
    /// <exception cref="System.ArgumentNullException">
    /// eventManager
    /// or
    /// eventRepository. 
    /// </exception>
    public ApiServiceController(IEventManager eventManager, IEventManagerConfiguration eventManagerConfiguration, IEventRepository eventRepository, IEventWorkflowManager eventWorkflowManager, IEntityStore entityStore, IRainEventRepository rainEventRepository, IApiServiceManager apiServiceManager, IModelMetadata modelMetadata, ILogger<ApiServiceController> logger)
    {
        // Six of the dependencies pass through ValidationHelper.IsNotNull before assignment;
        // apiServiceManager, modelMetadata and logger are stored as given.
        ValidationHelper.IsNotNull(eventManager);
        ValidationHelper.IsNotNull(eventManagerConfiguration);
        ValidationHelper.IsNotNull(eventRepository);
        ValidationHelper.IsNotNull(eventWorkflowManager);
        ValidationHelper.IsNotNull(entityStore);
        ValidationHelper.IsNotNull(rainEventRepository);
        this.eventManager = eventManager;
        this.eventManagerConfiguration = eventManagerConfiguration;
        this.eventRepository = eventRepository;
        this.eventWorkflowManager = eventWorkflowManager;
        this.entityStore = entityStore;
        this.rainEventRepository = rainEventRepository;
        this.apiServiceManager = apiServiceManager;
        this.modelMetadata = modelMetadata;
        this.logger = logger;

        // These settings are used by JsonContent for every JSON body built here: no type name
        // metadata, compact output and ISO 8601 dates.
        this.serializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Formatting.None,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
        };
    }

    /// <summary>
    /// Gets the last event date for a specific event type and location.
    /// </summary>
    /// <param name="eventId">The event identifier.</param>
    /// <param name="entityId">The entity identifier.</param>
    /// <returns>an <see cref="ScriptingClientEventDetails"/> instance.</returns>
    [HttpGet("{apikey}/event/last/{eventId}/{entityId}/")]
    public ActionResult<ScriptingClientEventDetails> GetLastEventDate(Guid eventId, Guid entityId)
    {
        // This action has no apikey parameter, so it reads the key from RouteData; the session is
        // discarded and the call serves only as the key check.
        _ = this.apiServiceManager.GetScriptDataSession(this.RouteData.Values["apikey"] as string);

        // The query is narrowed to exactly one definition and one entity, so any result belongs to
        // that pair.
        var eventQuery = new EventQuery();
        var eventDefinition = EventDefinition.FromId(eventId);
        var entity = this.entityStore.GetEntity(entityId);
        eventQuery.Definitions.Add(eventDefinition);
        eventQuery.Entities.Add(entity);

        // "Last" means the final element in the order GetList returns, not a separate time
        // comparison made here.
        var result = this.eventManager.GetList(eventQuery).LastOrDefault();

        // When no event matches, the action returns null instead of an error.
        if (result is null)
        {
            return null;
        }

        return new ScriptingClientEventDetails(entityId, eventId, entity.Name, result);
    }

    /// <summary>
    /// Gets the scalar double data samples from a scalar time series that has a time source using a local file.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="timeSeriesId">The identifier of the time series.</param>
    /// <param name="start">The start.</param>
    /// <param name="end">The end.</param>
    /// <param name="type">The data samples type</param>
    /// <param name="options">The optional options for the data query.</param>
    /// <returns>
    /// an <see cref="ApiDoubleDataSample"/> array.
    /// </returns>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    /// <exception cref="InvalidOperationException">The time series is not found or is not scalar.</exception>
    /// <exception cref="NotSupportedException">The type or option is not supported.</exception>
    [HttpGet]
    [Route("{apikey}/scalardata/{timeSeriesId}")]
    public ActionResult<ApiDoubleDataSample[]> GetScalarDoubleDataSamplesFile(string apikey, string timeSeriesId, [FromQuery] DateTime start, [FromQuery] DateTime end, [FromQuery] string type, [FromQuery] string options)
    {
        // The session is kept because the LastForecast branch needs its ForecastTime.
        var apiServiceContext = this.apiServiceManager.GetScriptDataSession(apikey);
        var timeSeries = this.GetScalarTimeSeries(timeSeriesId);

        // ToUniversalTime treats Unspecified-kind values as local time, so a query string without
        // an offset is shifted by the server's offset before querying.
        var startTime = start.ToUniversalTime();
        var endTime = end.ToUniversalTime();
        // An empty type means Observed; an unknown type or option token throws
        // NotSupportedException before any data is read.
        var queryType = this.ParseDataSamplesQueryType(type);
        var queryOptions = this.ParseDataSamplesQueryOptions(options);

        DataSample<double>[] data = null;
        switch (queryType)
        {
            case DataSamplesTypes.Observed:
                // Observed and Best pass the parsed flags to the query; LastForecast takes only
                // the range and the session's forecast time.
                data = timeSeries.GetDataSamples(startTime, endTime, true, queryFlags: queryOptions);
                break;
            case DataSamplesTypes.Best:
                data = timeSeries.GetBestDataSamples(startTime, endTime, true, true, queryOptions);
                break;
            case DataSamplesTypes.LastForecast:
                data = timeSeries.GetLastForecastDataSamples(startTime, endTime, apiServiceContext.ForecastTime);
                break;
            default:
                throw new NotSupportedException();
        }

        ApiDoubleDataSample[] result;
        // Any flag selects the AdvancedApiDoubleDataSample shape. For example, options "Tags"
        // gives IncludeTags and advanced items, while an empty options string gives plain
        // ApiDoubleDataSample items. This happens even for LastForecast, where the flags were not
        // passed to the query.
        if (queryOptions != TimeSeriesExtensionQueryFlags.None)
        {
            result = data.Select(d => new AdvancedApiDoubleDataSample(d)).ToArray();
        }
        else
        {
            result = data.Select(d => new ApiDoubleDataSample(d)).ToArray();
        }

        // Serialized through JsonContent with this controller's settings, so the declared
        // ActionResult type does not drive the output formatter.
        return this.JsonContent(result);
    }

    /// <summary>
    /// Saves the event data.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="eventDatas">The client entity event datas.</param>
    /// <returns>an <see cref="ApiEventResponse"/> instance or InvalidOperationException.</returns>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    [HttpPost]
    [Route("{apikey}/event/event-data")]
    public ApiEventResponse SaveEventDataFromScripingData(string apikey, [FromBody] ClientEntityEventDatas[] eventDatas)
    {
        // A null body is rejected before the key check, and both checks sit outside the try, so
        // their exceptions reach the caller instead of a -99 response.
        ValidationHelper.IsNotNull(eventDatas);
        _ = this.apiServiceManager.GetScriptDataSession(apikey);
        // Any failure while processing becomes an ApiEventResponse with StatusCode -99 and the
        // exception message, so the HTTP call itself still succeeds.
        try
        {
            // ProcessScriptingData hands each item back as IClientData, so the lambda casts it to
            // the concrete type before delegating to ProcessEventData.
            var clientEvent = this.ProcessScriptingData(eventDatas, (data, events, entity) => this.ProcessEventData((ClientEntityEventDatas)data, events, entity));

            return new ApiEventResponse()
            {
                StatusCode = 0,
                StatusMsg = "NO ERROR",
                Events = clientEvent.ToList(),
            };
        }
        catch (Exception exc)
        {
            return new ApiEventResponse()
            {
                StatusCode = -99,
                StatusMsg = exc.Message,
            };
        }
    }

    /// <summary>
    /// Saves the event data.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="occurrences">The client entity event datas.</param>
    /// <returns>an <see cref="ApiEventResponse"/> instance or InvalidOperationException.</returns>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    [HttpPost]
    [Route("{apikey}/event/occurrences")]
    public ApiEventResponse SaveOccurrencesScriptingEngine(string apikey, [FromBody] ClientEntityOccurrences[] occurrences)
    {
        // Same flow as SaveEventDataFromScripingData, but each matching item goes to
        // ProcessOccurrence.
        ValidationHelper.IsNotNull(occurrences);
        _ = this.apiServiceManager.GetScriptDataSession(apikey);
        try
        {
            var clientEvent = this.ProcessScriptingData(occurrences, (data, events, entity) => this.ProcessOccurrence((ClientEntityOccurrences)data, events, entity));

            return new ApiEventResponse()
            {
                StatusCode = 0,
                StatusMsg = "NO ERROR",
                Events = clientEvent.ToList(),
            };
        }
        catch (Exception exc)
        {
            return new ApiEventResponse()
            {
                StatusCode = -99,
                StatusMsg = exc.Message,
            };
        }
    }

    /// <summary>
    /// Saves the scalar double data samples in a scalar time series that has a time source.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="timeSeriesId">The identifier of the time series.</param>
    /// <param name="dataSamplesQuery">The data samples query.</param>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    /// <exception cref="NotSupportedException">The time series has not a time source.</exception>
    /// <exception cref="InvalidOperationException">The time series is not found or is not scalar.</exception>
    [HttpPost]
    [Route("{apikey}/scalardata/{timeSeriesId}")]
    public async Task SaveScalarDoubleDataSamples(string apikey, string timeSeriesId, [FromBody] ApiDoubleDataSample[] dataSamplesQuery)
    {
        // A malformed or missing body binds to null; it is turned into a BadHttpRequestException
        // before the series is looked up.
        if (dataSamplesQuery is null)
        {
            throw new Microsoft.AspNetCore.Http.BadHttpRequestException("The request body is malformed or empty.");
        }

        // The key is not resolved to a session here; it is passed to IsDevelopmentApiKey and
        // SaveDataSamplesAsync instead.
        var timeSeries = this.GetScalarTimeSeries(timeSeriesId);
        // Samples can only be written to a series that has a Source; otherwise the error is logged
        // and NotSupportedException is thrown.
        if (timeSeries.Source is null)
        {
            string message = StringHelper.FormatInvariantCulture(ScriptingModelResources.TimeSourceIsNotSupported, timeSeriesId);
            this.logger.LogError(message);
            throw new NotSupportedException(message);
        }

        // Development keys never write. They log one warning and then trace each sample's time and
        // value, so a script can be tested without changing stored data.
        if (this.apiServiceManager.IsDevelopmentApiKey(apikey))
        {
            this.logger.LogWarning(StringHelper.FormatInvariantCulture(ScriptingModelResources.SaveOfTimeSeriesIsDisabled, timeSeriesId));
            foreach (var sample in dataSamplesQuery)
            {
                this.logger.LogTrace(StringHelper.FormatCurrentCulture(ScriptingModelResources.DataSampleValuePrint, sample.Time, sample.Value));
            }
        }
        else
        {
            // ConfigureAwait(false) lets the continuation run without the captured context;
            // nothing after the await depends on it.
            await this.apiServiceManager.SaveDataSamplesAsync(apikey, timeSeries, dataSamplesQuery).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gets the table field data samples from a table time series.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="timeSeriesId">The identifier of the time series.</param>
    /// <param name="start">The start time.</param>
    /// <param name="end">The end time.</param>
    /// <param name="type">The data samples query type.</param>
    /// <returns>an <see cref="ApiDoubleDataSample"/> array.</returns>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    /// <exception cref="InvalidOperationException">The time series is not found or is not scalar.</exception>
    /// <exception cref="NotSupportedException">The data samples query type is not supported.</exception>
    [HttpGet]
    [Route("{apikey}/tabledata/{timeSeriesId}")]
    public ActionResult<ApiTableFieldDataSample[]> GetTableFieldDataSamples(string apikey, string timeSeriesId, [FromQuery] DateTime start, [FromQuery] DateTime end, [FromQuery] string type)
    {
        // The session is needed only for ForecastTime in the LastForecast branch.
        var apiServiceContext = this.apiServiceManager.GetScriptDataSession(apikey);
        var timeSeriesIdentifier = WebServiceValidationHelper.ParseGuidId(timeSeriesId, nameof(timeSeriesId));
        // Unlike GetScalarTimeSeries, this uses the typed GetEntity lookup and treats a null
        // result as not found.
        var timeSeries = this.entityStore.GetEntity<TableTimeSeries>(timeSeriesIdentifier);
        if (timeSeries is null)
        {
            throw new InvalidOperationException(StringHelper.FormatInvariantCulture(ScriptingModelResources.TimeSeriesNotFound, timeSeriesId));
        }

        var startTime = start.ToUniversalTime();
        var endTime = end.ToUniversalTime();
        var queryType = this.ParseDataSamplesQueryType(type);

        DataSample<TableField>[] data = null;
        switch (queryType)
        {
            case DataSamplesTypes.Observed:
                // Table reads accept no options string, so every query here uses
                // TimeSeriesExtensionQueryFlags.None and the output shape is always
                // ApiTableFieldDataSample.
                data = timeSeries.GetDataSamples(startTime, endTime, true, TimeSeriesExtensionQueryFlags.None, null);
                break;
            case DataSamplesTypes.Best:
                data = timeSeries.GetBestDataSamples(startTime, endTime, true, true, TimeSeriesExtensionQueryFlags.None);
                break;
            case DataSamplesTypes.LastForecast:
                data = timeSeries.GetLastForecastDataSamples(startTime, endTime, apiServiceContext.ForecastTime);
                break;
            default:
                throw new NotSupportedException();
        }

        return this.JsonContent(data.Select(d => new ApiTableFieldDataSample(d)).ToArray());
    }

    /// <summary>
    /// Gets the rain events in the specified time range and location.
    /// </summary>
    /// <param name="apikey">The service API key.</param>
    /// <param name="start">The start.</param>
    /// <param name="end">The end.</param>
    /// <param name="entity">The entity id.</param>
    /// <returns>an <see cref="ApiRainEvent"/> array.</returns>
    /// <exception cref="MethodAccessException">The service API key is missing.</exception>
    [HttpGet]
    [Route("{apikey}/rainevents")]
    public ActionResult<ApiRainEvent[]> GetApiRainEvents(string apikey, [FromQuery] DateTime start, [FromQuery] DateTime end, [FromQuery] string entity)
    {
        // The returned session is ignored; only the key check matters here.
        this.apiServiceManager.GetScriptDataSession(apikey);

        // Both bounds are normalized to UTC in the same way as the sample queries.
        var rainQuery = new RainEventQuery(start.ToUniversalTime(), end.ToUniversalTime());
        // A missing or whitespace entity leaves EntityId unset, so rain events are not filtered by
        // entity; a value that is not a GUID is rejected by ParseGuidId.
        if (!string.IsNullOrWhiteSpace(entity))
        {
            rainQuery.EntityId = WebServiceValidationHelper.ParseGuidId(entity, nameof(entity));
        }

        // Materialized once so that the projection below runs over a fixed array.
        var rainEvents = this.rainEventRepository.GetRainEvents(rainQuery).ToArray();

        return this.JsonContent(rainEvents.Select(r => new ApiRainEvent(r)).ToArray());
    }

    /// <summary>
    /// Creates the events described by the event model.
    /// </summary>
    /// <param name="apiKey">The API key.</param>
    /// <param name="model">The model.</param>
    /// <returns>The Action.</returns>
    [HttpPost]
    [Route("{apiKey}/eventdata")]
    public ActionResult<ApiEventResponse[]> EventCreate(string apiKey, [FromBody] ApiEventModel model)
    {
        this.apiServiceManager.GetScriptDataSession(apiKey);

        // One response per processed entity is collected; on failure the entries built so far are
        // kept and an error entry is appended.
        List<ApiEventResponse> eventsResponse = new List<ApiEventResponse>();

        // Everything, including a missing model or detail list, runs inside the try, so failures
        // come back as a -99 entry in the array.
        try
        {
            // Duplicate ids collapse. For example, details for entities A, A and B yield ids {A,
            // B} and, if both exist, two responses.
            var entityIds = model.EventDetails.Select(x => x.EntityId).Distinct().ToArray();

            // Ids with no matching entity in the store are dropped without an error, so they
            // produce no response entry.
            var allEntities = this.entityStore.Entities.OfType<EntityBase>().Where(x => entityIds.Contains(x.Id)).ToArray();

            // Active events for all selected entities are fetched in one query and shared by every
            // ProcessEvents call below.
            var activeEvents = this.GetActiveEventsForEntities(allEntities);

            foreach (var entity in allEntities)
            {
                var events = this.ProcessEvents(model, activeEvents, entity);
                eventsResponse.Add(new ApiEventResponse() { StatusCode = 0, StatusMsg = "No ERROR", Events = events.ToList() });
            }
        }
        catch (Exception ex)
        {
            // ex.ToString() includes the stack trace, unlike the Message used by the other save
            // endpoints.
            eventsResponse.Add(new ApiEventResponse() { StatusCode = -99, StatusMsg = ex.ToString() });
            this.logger.LogError(ex, ex.Message);
        }

        return this.JsonContent(eventsResponse.ToArray());
    }

    /// <summary>
    /// Gets the information on an entity.
    /// </summary>
    /// <param name="apiKey">The API key.</param>
    /// <param name="entity">The entity.</param>
    /// <param name="queryDepth">The query depth.</param>
    /// <returns>The entity JSON.</returns>
    [HttpGet]
    [Route("{apiKey}/entity")]
    public ContentResult GetEntityInformation(string apiKey, [FromQuery] string entity, [FromQuery] int queryDepth)
    {
        this.apiServiceManager.GetScriptDataSession(apiKey);

        // An entity id is required here, unlike the optional one in GetApiRainEvents.
        if (string.IsNullOrWhiteSpace(entity))
        {
            throw new NotSupportedException("The entity id must be defined");
        }

        var entityGuid = WebServiceValidationHelper.ParseGuidId(entity, nameof(entity));

        var entityObject = this.entityStore.GetEntity(entityGuid);

        // Serializes only this one entity, with no nested filters; queryDepth is passed straight
        // through to the serializer.
        var entityJSON = new EntitySerializer(this.modelMetadata, this.entityStore).SerializeEntities(new List<EntityBase>() { entityObject }, false, Array.Empty<Entities.Filter.INestedFilter>(), queryDepth);

        // The serializer already returns a JSON string, so it is written as raw content without
        // going through JsonContent.
        return this.Content(entityJSON, "application/json");
    }

    /// <summary>
    /// A definition counts as custom when a UserEventConfiguration entity exists under the same id.
    /// </summary>
    private bool IsCustomEventDefintion(Guid eventId)
    {
        var eventInstance = this.entityStore.TryGetEntity<UserEventConfiguration>(eventId);

        return eventInstance is not null;
    }

    /// <summary>
    /// Active means New, DetectionInProgress or Confirmed. The statuses and entities are combined
    /// in one query, so callers load all relevant events once and then filter per entity in memory.
    /// </summary>
    private Event[] GetActiveEventsForEntities(EntityBase[] entities)
    {
        var eventQuery = new EventQuery();
        eventQuery.Status.Add(EventStatus.New);
        eventQuery.Status.Add(EventStatus.DetectionInProgress);
        eventQuery.Status.Add(EventStatus.Confirmed);
        eventQuery.Entities.AddRange(entities);
        return this.eventManager.Get(eventQuery);
    }

    /// <summary>
    /// Converts the client payload to the ApiEventModel shape so that event data and EventCreate
    /// share the same merge and generator logic.
    /// </summary>
    private ScriptingClientEvent[] ProcessEventData(ClientEntityEventDatas eventDatas, Event[] activeEvents, EntityBase entity)
    {
        var model = eventDatas.ToApiEventModel();

        return this.ProcessEvents(model, activeEvents, entity);
    }

    /// <summary>
    /// Merges client occurrences into the existing data of the matching active events, then runs
    /// the result through each configured generator. Every generator receives both the merged
    /// samples and the client occurrences as reference occurrences.
    /// </summary>
    private ScriptingClientEvent[] ProcessOccurrence(ClientEntityOccurrences clientOccurrences, Event[] activeEvents, EntityBase entity)
    {
        ValidationHelper.IsNotNull(clientOccurrences);

        // Only occurrences of active events on this entity with the same definition id are merged;
        // other events are left untouched.
        var activeOccurrences = activeEvents.Where(x => x.Entity == entity && x.Definition.Id == clientOccurrences.EventId).SelectMany(q => q.Occurrences);

        var eventDataSamples = activeOccurrences.ToEventData();

        var refOcurrences = new List<EventOccurrence>();

        foreach (var occurrence in clientOccurrences.Occurrences)
        {
            // Each client occurrence becomes an Automatic occurrence; a missing Quantification
            // becomes the default value of its type.
            refOcurrences.Add(new EventOccurrence(EventSource.Automatic, occurrence.StartTime, occurrence.EndTime) { Quantification = occurrence.Quantification.GetValueOrDefault() });

            // A client value replaces any existing sample with the same start time. For example,
            // existing samples at 10:00 and 11:00 plus a client occurrence starting at 10:00 leave
            // the 11:00 sample and the new 10:00 one.
            eventDataSamples.RemoveAll(x => x.Time == occurrence.StartTime);

            var eventData = this.CreateEventData(occurrence);

            eventDataSamples.Add(eventData);
        }

        var eventDefinition = EventDefinition.FromId(clientOccurrences.EventId);
        // ProcessScriptingData matched entity by this same EntityId, so setEntity refers to the
        // same id as entity.
        var setEntity = this.entityStore.GetEntity(clientOccurrences.EntityId);

        var clientEvents = new List<ScriptingClientEvent>();

        // Each occurrence gets its own change window from its start to its end, unlike
        // ProcessEvents, which uses a single min-to-max window.
        var timeSeriesDataSamplesChanges = clientOccurrences.Occurrences.Select(item => new TimeSeriesDataSamplesChange(null, item.StartTime, item.EndTime)).ToList();

        foreach (var generator in this.eventManagerConfiguration.Generators)
        {
            // Each generator gets its own context. The token comes from a new source that nothing
            // here cancels.
            var dataGeneratorContext = new EventDataGeneratorContext(this.eventManager, this.eventRepository, this.eventWorkflowManager, new System.Threading.CancellationTokenSource().Token, timeSeriesDataSamplesChanges);
            var instance = generator.GetEventInstanceByDefinition(eventDefinition, entity);

            // The instance is always re-attached here, because ProcessScriptingData only calls
            // this for custom definitions.
            instance.ChangeAttachedEntity(setEntity);

            var computeManager = new EventComputeManager(dataGeneratorContext, generator);

            // Results from all generators are concatenated, so one client item can yield several
            // events.
            var resultEvents = computeManager.ProcessOccurencesData(instance, eventDataSamples, refOcurrences);

            clientEvents.AddRange(resultEvents.Select(e => new ScriptingClientEvent(e)));
        }

        return clientEvents.ToArray();
    }

    private EventData CreateEventData(ClientOccurrence occurrence)
    {
        EventData eventData;

        // A quantified occurrence becomes a valued sample tagged ThresholdLevel.None; an
        // unquantified one becomes an empty sample at its start time, which still replaces the old
        // one.
        if (occurrence.Quantification.HasValue)
        {
            eventData = EventData.Create(occurrence.StartTime, occurrence.Quantification.Value);
            eventData.ContextualData = ThresholdLevel.None;
        }
        else
        {
            eventData = EventData.CreateEmpty(occurrence.StartTime);
        }

        return eventData;
    }

    /// <summary>
    /// Merges an event model's samples for one entity into that entity's active event data and runs
    /// them through every generator; EventCreate and ProcessEventData both end here.
    /// </summary>
    private ScriptingClientEvent[] ProcessEvents(ApiEventModel model, Event[] allActiveEvents, EntityBase entity)
    {
        var activeOccurrences = allActiveEvents.Where(x => x.Entity == entity && x.Definition.Id == model.EventId).SelectMany(q => q.Occurrences);

        var eventDataSamples = activeOccurrences.ToEventData();
        // Only details for this entity are used. EventCreate picks entities from the details' own
        // ids, so each entity there has at least one detail, which Min and Max below require.
        var entityDetails = model.EventDetails.Where(x => x.EntityId == entity.Id).ToArray();

        foreach (var sample in entityDetails)
        {
            // A replace-by-time merge, so resending a sample for the same time overwrites it
            // instead of duplicating it.
            eventDataSamples.RemoveAll(x => x.Time == sample.Time);
            var eventData = this.CreateEventData(sample);
            eventDataSamples.Add(eventData);
        }

        var eventDefinition = EventDefinition.FromId(model.EventId);
        var setEntity = this.entityStore.GetEntity(entity.Id);
        // The change window spans the earliest to latest detail time. For example, details at
        // 08:00, 09:30 and 09:00 give a window from 08:00 to 09:30.
        var minTime = entityDetails.Min(x => x.Time);
        var maxTime = entityDetails.Max(x => x.Time);

        var timeSeriesDataSamplesChanges = new List<TimeSeriesDataSamplesChange>();

        timeSeriesDataSamplesChanges.Add(new TimeSeriesDataSamplesChange(null, minTime, maxTime));

        var clientEvents = new List<ScriptingClientEvent>();
        foreach (var generator in this.eventManagerConfiguration.Generators)
        {
            var dataGeneratorContext = new EventDataGeneratorContext(this.eventManager, this.eventRepository, this.eventWorkflowManager, new System.Threading.CancellationTokenSource().Token, timeSeriesDataSamplesChanges);
            var instance = generator.GetEventInstanceByDefinition(eventDefinition, entity);
            var computeManager = new EventComputeManager(dataGeneratorContext, generator);

            // Only custom definitions are re-attached to the store's entity; other definitions
            // keep the entity the generator resolved.
            if (this.IsCustomEventDefintion(model.EventId))
            {
                instance.ChangeAttachedEntity(setEntity);
            }

            var resultEvents = computeManager.ProcessEventData(instance, eventDataSamples);

            clientEvents.AddRange(resultEvents.Select(e => new ScriptingClientEvent(e)));
        }

        return clientEvents.ToArray();
    }

    private EventData CreateEventData(ApiEventDetails sample)
    {
        EventData eventData;

        // Same rule as the occurrence overload: a value yields a sample tagged
        // ThresholdLevel.None, and no value yields an empty sample at that time.
        if (sample.Value.HasValue)
        {
            eventData = EventData.Create(sample.Time, sample.Value.Value);
            eventData.ContextualData = ThresholdLevel.None;
        }
        else
        {
            eventData = EventData.CreateEmpty(sample.Time);
        }

        return eventData;
    }

    /// <summary>
    /// Shared driver for both save endpoints. It resolves the entities and their active events
    /// once, then applies action to each client item whose definition is custom and whose entity
    /// exists.
    /// </summary>
    private ScriptingClientEvent[] ProcessScriptingData(IClientData[] datas, Func<IClientData, Event[], EntityBase, ScriptingClientEvent[]> action)
    {
        ValidationHelper.IsNotNull(datas);

        List<ScriptingClientEvent> resultEvents = new();

        var entityIds = datas.Select(x => x.EntityId).Distinct().ToArray();

        // Entity lookup scans all entities in the store and keeps only those whose ids appear in
        // the payload.
        var entities = this.entityStore.Entities.OfType<EntityBase>().Where(x => entityIds.Contains(x.Id)).ToArray();

        var activeEvents = this.GetActiveEventsForEntities(entities);

        foreach (var data in datas)
        {
            // The entities come from a distinct id set, so at most one entity matches each item.
            var entity = entities.SingleOrDefault(e => e.Id == data.EntityId);

            // Items with a non-custom definition or an unknown entity are skipped without error.
            // For example, three items where one names an unknown entity yield results from only
            // two.
            if (this.IsCustomEventDefintion(data.EventId) && entity is not null)
            {
                var clientEvent = action(data, activeEvents, entity);

                resultEvents.AddRange(clientEvent);
            }
        }

        return resultEvents.ToArray();
    }

    /// <summary>
    /// Maps the query string type to a DataSamplesTypes value. Null or whitespace falls back to
    /// Observed, matching is case-insensitive ("best" gives Best), and anything else, such as
    /// "Forecast", throws NotSupportedException.
    /// </summary>
    private DataSamplesTypes ParseDataSamplesQueryType(string type)
    {
        var queryType = DataSamplesTypes.Observed;
        if (!string.IsNullOrWhiteSpace(type))
        {
            if (type.Equals("Observed", StringComparison.OrdinalIgnoreCase))
            {
                queryType = DataSamplesTypes.Observed;
            }
            else if (type.Equals("Best", StringComparison.OrdinalIgnoreCase))
            {
                queryType = DataSamplesTypes.Best;
            }
            else if (type.Equals("LastForecast", StringComparison.OrdinalIgnoreCase))
            {
                queryType = DataSamplesTypes.LastForecast;
            }
            else
            {
                throw new NotSupportedException(StringHelper.FormatInvariantCulture(ScriptingModelResources.TypeIsNotSupported, type));
            }
        }

        return queryType;
    }

    /// <summary>
    /// Builds query flags from a semicolon-separated list. Each token must equal "Tags" or
    /// "Status", ignoring case, and repeats are harmless because flags are ORed. For example,
    /// "tags;Status" sets both flags, while "Tags;" or "Tags; Status" throw because the empty and
    /// space-prefixed tokens match neither.
    /// </summary>
    private TimeSeriesExtensionQueryFlags ParseDataSamplesQueryOptions(string types)
    {
        var queryOptions = TimeSeriesExtensionQueryFlags.None;
        if (!string.IsNullOrWhiteSpace(types))
        {
            var parts = types.Split(';');
            foreach (var part in parts)
            {
                if (part.Equals("Tags", StringComparison.OrdinalIgnoreCase))
                {
                    queryOptions |= TimeSeriesExtensionQueryFlags.IncludeTags;
                }
                else if (part.Equals("Status", StringComparison.OrdinalIgnoreCase))
                {
                    queryOptions |= TimeSeriesExtensionQueryFlags.IncludeStatus;
                }
                else
                {
                    throw new NotSupportedException(StringHelper.FormatInvariantCulture(ScriptingModelResources.TypeIsNotSupported, part));
                }
            }
        }

        return queryOptions;
    }

    /// <summary>
    /// Resolves the route id to a scalar series. An id that is not a GUID is rejected by
    /// ParseGuidId, and both an unknown id and a non-scalar entity end in the same
    /// TimeSeriesNotFound exception.
    /// </summary>
    private ScalarTimeSeries GetScalarTimeSeries(string timeSeriesId)
    {
        var timeSeriesIdentifier = WebServiceValidationHelper.ParseGuidId(timeSeriesId, nameof(timeSeriesId));
        var entity = this.entityStore.Entities.SingleOrDefault(e => e.Id == timeSeriesIdentifier);
        if (entity is not ScalarTimeSeries timeSeries)
        {
            throw new InvalidOperationException(StringHelper.FormatInvariantCulture(ScriptingModelResources.TimeSeriesNotFound, timeSeriesId));
        }

        return timeSeries;
    }

    /// <summary>
    /// Serializes with the settings built in the constructor and returns the text as
    /// application/json, bypassing the MVC output formatters.
    /// </summary>
    private ContentResult JsonContent(object value)
    {
        var jsonValue = JsonConvert.SerializeObject(value, this.serializerSettings);
        return this.Content(jsonValue, "application/json");
    }
}
