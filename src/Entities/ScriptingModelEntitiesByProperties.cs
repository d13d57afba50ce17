/*
 * A configurable parameter that serializes the entities below a root entity, selected through a
 * list of property definitions. Subclasses supply the serializer. This class builds the filters
 * and starts serialization from the single root entity with unlimited depth.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;

namespace FendaVia.Influx.ScriptingEngine.Entities;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/scripting/1.0.0")]
[LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(ScriptingModelEntitiesByProperties))]
public abstract class ScriptingModelEntitiesByProperties : ScriptingModelParameter
{
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(Properties))]
    public List<EntityPropertyBase> Properties { get; set; }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(TruncateIntermediateNodes))]
    public bool TruncateIntermediateNodes { get; set; }
    public abstract EntitySerializer InitSerializer(ScriptingSerializationContext context);

    public override string SerializeIntoJSON(ScriptingSerializationContext context)
    {
        // This is set on the context before InitSerializer runs, because the hierarchy subclass
        // reads it there when it builds its serializer.
        context.TruncateIntermediateNodes = TruncateIntermediateNodes;
        var serializer = InitSerializer(context);
        // Each top-level property expands into its own filter paths. SelectMany concatenates these
        // lazily, so they are built only when the serializer enumerates them.
        var entityFilters = Properties.SelectMany(property => FilterFactory.BuildFilters(property, null, context.ModelMetadata));
        return serializer.SerializeEntities([RootEntity.Instance], IncludeChildren, entityFilters, InfiniteDepth);
    }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ScriptingEngineResourcesUI), nameof(RootEntity))]
    [RequiredEntityReference]
    public EntityReference<EntityBase> RootEntity { get; set; } = new();
}
