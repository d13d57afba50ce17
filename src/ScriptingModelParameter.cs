/*
 * Defines the abstract base for scripting model parameters and the serializer that writes
 * parameters.json for a run. Every parameter turns itself into a JSON array using a shared
 * ScriptingSerializationContext. The serializer builds a root object with the model identity,
 * forecast time, UTC offset and data API URLs from the script data session. When the model has
 * parameters, it adds an options object with one entry per ParameterName.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.ScriptingEngine.Entities;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;

namespace FendaVia.Influx.ScriptingEngine
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI),
        nameof(ScriptingEngineResourcesUI.ScriptingModelParameter))]
    public abstract class ScriptingModelParameter
    {
        protected const int InfiniteDepth = 9999;
        protected const bool IncludeChildren = true;

        /// <summary>
        /// Implementations must return JSON text for an array; any other shape makes JArray.Parse
        /// throw in Serialize.
        /// </summary>
        public abstract string SerializeIntoJSON(ScriptingSerializationContext context);

        /// <summary>
        /// The name is used as the JSON property key under options, which is why ScriptingModel
        /// validation also requires it to be unique.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.ParameterName))]
        [Required]
        [StringLength(50, MinimumLength = 2)]
        [StandardASCIIString]
        public string ParameterName { get; set; }

        /// <summary>
        /// Passed by entity parameters to EntitySerializer as the depth of related-entity
        /// traversal.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.InspectionDepth))]
        [PositiveValue(true)]
        public int InspectionDepth { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingEngineResourcesUI.AddChildren))]
        [PositiveValue(false)]
        public bool AddChildren { get; set; }
    }

    public class ScriptingModelParametersSerializer
    {
        private readonly ScriptingModel model;

        public ScriptingModelParametersSerializer(ScriptingModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Metadata, entity store and hierarchy service are resolved from the context only when
        /// parameters exist, and one context object is shared by all parameters.
        /// </summary>
        public string Serialize(IInfluxTaskExecutionContext context, ScriptDataSession scriptDataSession)
        {
            var serverTime = scriptDataSession.ForecastTime;
            // The forecast time is read as local time and converted to UTC.
            var effectiveTime = DateTime.SpecifyKind(scriptDataSession.ForecastTime, DateTimeKind.Local)
                .ToUniversalTime();
            
            // The offset is local minus UTC; for a forecast of 12:00 in a zone at UTC+2, UTC is
            // 10:00 and utcOffsetInSeconds is 7200.
            var utcOffset = serverTime - effectiveTime;

            var root = new JObject(
                new JProperty(
                    "model",
                    new JObject(
                        new JProperty("id", model.Id),
                        new JProperty("name", model.Name),
                        new JProperty("description", model.Description))),
                new JProperty(
                    "time",
                    scriptDataSession.ForecastTime.ToString(
                        "yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture)),
                new JProperty("utcOffsetInSeconds", utcOffset.TotalSeconds),
                new JProperty(
                    "api", new JObject(
                        new JProperty("scaladata", scriptDataSession.ScalarDataUrl),
                        new JProperty("rainEvents", scriptDataSession.RainEventDataUrl),
                        new JProperty("tableData", scriptDataSession.TableDataUrl),
                        new JProperty("lastevent", scriptDataSession.GetLastEventUrl),
                        new JProperty("eventData", scriptDataSession.EventDatasUrl),
                        new JProperty("eventOccurrences", scriptDataSession.EventOccurrencesUrl)
                    )));

            // The options property is omitted entirely when the model has no parameters.
            if (model.Parameters.Count > 0)
            {
                var optionsRoot = new JObject();

                var ctx = new ScriptingSerializationContext(
                    context.ServiceProvider.GetService<IModelMetadata>(),
                    context.ServiceProvider.GetService<IEntityStore>(),
                    context.ServiceProvider.GetService<IHierarchyService>());

                foreach (var parameter in model.Parameters)
                {
                    try
                    {
                        // JObject.Add throws on a repeated property name, so duplicate
                        // ParameterName values fail here.
                        optionsRoot.Add(
                            parameter.ParameterName,
                            JArray.Parse(parameter.SerializeIntoJSON(ctx)));
                    }
                    catch (NodeNotFoundInHierarchyException ex)
                    {
                        // A missing hierarchy root node does not fail the run; that parameter gets
                        // an object with an error message instead of an array, and other
                        // exceptions propagate.
                        var errorObject = new JObject(
                            new JProperty(
                                "error",
                                $"The root node[{ex.NodeEntityName}] in the configuration is not found in the {ex.HierarchyName} hierarchy"));

                        optionsRoot.Add(
                            parameter.ParameterName,
                            errorObject);
                    }
                }

                root.Add("options", optionsRoot);
            }

            return JsonConvert.SerializeObject(root);
        }
    }
}
