/*
 * Serializes entities after narrowing them with nested filters. Each starting entity is first
 * expanded depth-first into a tree of filter-check nodes, and every filter is then applied to that
 * whole forest. The branches that come out are merged under a filler root before the base
 * serializer writes them. Children are looked up through the overridable GetChildren, so a
 * subclass can change which children get walked.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Em2sExtensions.Metadata;
using FendaVia.Influx.ScriptingEngine.Entities.Filter;

namespace FendaVia.Influx.ScriptingEngine.Entities;

public class EntityPropertySerializer : EntitySerializer
{
    private readonly bool truncateIntermediateNodes;

    public EntityPropertySerializer(IModelMetadata modelMetadata, IEntityStore entityStore,
        bool truncateIntermediateNode = false) : base(modelMetadata, entityStore)
    {
        truncateIntermediateNodes = truncateIntermediateNode;
    }

    public override string SerializeEntities(List<EntityBase> entities, bool includeChildren,
        IEnumerable<INestedFilter> entityFilters, int queryDepth)
    {

        // Each filter builds its own filtered hierarchy from the same expanded trees, and
        // MergeSeparatedBranches then joins the separate results into one list.
        var filteredEntityProxies = FilterManager.MergeSeparatedBranches(
            entityFilters.SelectMany(filter => FilterManager.GetFilteredHierarchy(
                entities.SelectMany(e => GetAllChildren(e)).ToList(),
                filter, truncateIntermediateNodes)).ToList(),
            new FilterManager.FillerEntityBaseSerializerProxy(new FilterManager.FillerEntityBase())
        );
        return SerializeEntitiesProxies(filteredEntityProxies, includeChildren, queryDepth);
    }

    /// <summary>
    /// Builds one node per entity and recurses into its children at depth plus one. It returns a
    /// one-element list so that it fits SelectMany, and SelectNonNull skips null children.
    /// </summary>
    private List<FilteredCheck<EntityBaseSerializerProxy>> GetAllChildren(EntityBase entity, int currentDepth = 0)
    {
        var proxy = new EntityBaseSerializerProxy(entity, currentDepth);
        var filteredProxy = new FilteredCheck<EntityBaseSerializerProxy>(proxy);
        filteredProxy.Children.AddRange(
            GetChildren(proxy.Entity).SelectNonNull().SelectMany(e => GetAllChildren(e, currentDepth + 1))
        );
        // Links each child back to this node, because the recursive call never sets Parent on the
        // node it returns.
        filteredProxy.Children.ForEach(child => child.Parent = filteredProxy);
        return [filteredProxy];
    }
}
