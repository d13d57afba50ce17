/*
 * Adds a localized group node listing every ScriptingModel in the entity store under the standard
 * models root node of a hierarchy. Nothing is added when the hierarchy has no root nodes or no
 * models node.
 */
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Influx.ScriptingEngine
{
    public class HierarchyBuilder : IHierarchyBuilderExtender
    {
        private readonly IEntityStore store;

        public HierarchyBuilder(IEntityStore store)
        {
            this.store = store;
        }

        public void Extend(Hierarchy hierarchy)
        {
            ValidationHelper.IsNotNull(hierarchy);

            var modelsNode =
                hierarchy.RootNodes?.FirstOrDefault(node => node.Id == StandardNodes.ModelsNodeId);
            // The group node is attached even when the store holds no scripting models, giving an
            // empty group.
            if (modelsNode is not null)
            {
                var scriptModelsNode = new HierarchyNode(LocalizableString.FromResource(() => ScriptingEngineResourcesUI.ScriptingModelNode));
                foreach (var scriptModel in store.GetEntities<ScriptingModel>())
                {
                    scriptModelsNode.AddChild(new EntityHierarchyNode(scriptModel));
                }
                modelsNode.AddChild(scriptModelsNode);
            }
        }
    }
}
