/*
 * Bundles the model metadata, entity store and hierarchy service that parameter serializers need,
 * plus a TruncateIntermediateNodes flag that defaults to false. The flag is the only member that
 * can change after construction.
 */
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;

namespace FendaVia.Influx.ScriptingEngine
{
    public class ScriptingSerializationContext
    {
        public ScriptingSerializationContext(
            IModelMetadata modelMetadata,
            IEntityStore entityStore,
            IHierarchyService hierarchyService,
            bool truncateIntermediateNodes = false)
        {
            ModelMetadata = modelMetadata;
            EntityStore = entityStore;
            HierarchyService = hierarchyService;
            TruncateIntermediateNodes = truncateIntermediateNodes;
        }

        public IModelMetadata ModelMetadata { get; }
        public IEntityStore EntityStore { get; }
        public IHierarchyService HierarchyService { get; }

        public bool TruncateIntermediateNodes { get; set; }
    }
}
