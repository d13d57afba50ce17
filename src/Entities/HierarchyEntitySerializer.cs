using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Em2sExtensions.Metadata;

namespace FendaVia.Influx.ScriptingEngine.Entities;

public class HierarchyEntitySerializer : EntityPropertySerializer
{
    private readonly IHierarchyService hierarchyService;
    private readonly HierarchyDefinition hierarchyDefinition;
    /// <summary>
    /// Children are always resolved in this named hierarchy; its definition is fetched once per
    /// serializer.
    /// </summary>
    private readonly string hierarchyName = "WorkspaceHierarchy";

    public HierarchyEntitySerializer(IModelMetadata modelMetadata, IEntityStore entityStore,
        IHierarchyService hierarchyService, bool truncateIntermediateNodes = false)
        : base(modelMetadata, entityStore, truncateIntermediateNodes)
    {
        this.hierarchyService = hierarchyService;
        hierarchyDefinition = this.hierarchyService.GetDefinition(hierarchyName);
    }

    /// <summary>
    /// Throws when the entity has no node in the hierarchy, so every entity passed in must be part
    /// of it.
    /// </summary>
    protected override IReadOnlyList<EntityBase> GetChildren(EntityBase entity)
    {
        var hierarchyRoot = hierarchyService.GetNode(hierarchyDefinition, entity.Id);
        if (hierarchyRoot is null)
        {
            // The property initializer is used so the exception carries the hierarchy name and the
            // entity id and name.
            throw new NodeNotFoundInHierarchyException
            {
                HierarchyName = hierarchyName,
                NodeEntityId = entity.Id,
                NodeEntityName = entity?.GetInfluxFullName(),
            };
        }

        return GetChildren(hierarchyRoot);
    }

    /// <summary>
    /// Nodes without an entity are flattened away. For example, a tree A -&gt; (folder) -&gt; B, C
    /// returns B and C as direct children of A.
    /// </summary>
    private IReadOnlyList<EntityBase> GetChildren(HierarchyNodeView node)
    {
        var children = new List<EntityBase>();
        foreach (var child in node.Children)
        {
            var childEntity = child.GetEntity();
            if (childEntity is null)
            {
                // Recursion continues until a node with an entity is found, so entity-less nodes
                // at any depth are skipped.
                children.AddRange(GetChildren(child));
            }
            else
            {
                children.Add(childEntity);
            }
        }

        return children;
    }
}

[ExcludeFromCodeCoverage]
public class NodeNotFoundInHierarchyException : Exception
{
    /// <summary>
    ///     Initializes new instance of <see cref="NodeNotFoundInHierarchyException" /> class
    ///     with given parameters
    /// </summary>
    /// <param name="hierarchyName">Name of the hierarchy in which the node hasn't been found</param>
    /// <param name="nodeEntityId">Id of the entity corresponding to the missing node</param>
    /// <param name="nodeEntityName">Name of the entity corresponding to the missing node</param>
    public NodeNotFoundInHierarchyException(string hierarchyName, Guid nodeEntityId, string nodeEntityName)
    {
        HierarchyName = hierarchyName;
        NodeEntityId = nodeEntityId;
        NodeEntityName = nodeEntityName;
    }

    /// <inheritdoc />
    public NodeNotFoundInHierarchyException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public NodeNotFoundInHierarchyException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <inheritdoc />
    public NodeNotFoundInHierarchyException()
    {
    }
    
    /// <summary>
    ///     Name of the hierarchy
    /// </summary>
    public string HierarchyName { get; init; }

    /// <summary>
    ///     Id of the node entity
    /// </summary>
    public Guid NodeEntityId { get; init; }

    /// <summary>
    ///     Name of the node entity
    /// </summary>
    public string NodeEntityName { get; init; }
}
