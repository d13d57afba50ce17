/*
 * Variant of the property-based parameter that walks children through the workspace hierarchy. It
 * passes the context's model metadata, entity store, hierarchy service and truncation flag to a
 * HierarchyEntitySerializer.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;

namespace FendaVia.Influx.ScriptingEngine.Entities;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
[LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingModelEntitiesByPropertiesAndHierarchyParameter))]
public class ScriptingModelEntitiesByPropertiesAndHierarchyParameter : ScriptingModelEntitiesByProperties
{
    public override EntitySerializer InitSerializer(ScriptingSerializationContext context)
    {
        return new HierarchyEntitySerializer(context.ModelMetadata, context.EntityStore, context.HierarchyService, context.TruncateIntermediateNodes);
    }
}
