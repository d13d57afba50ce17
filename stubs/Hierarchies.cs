// Stand-in for the host platform: hierarchies of the workspace and of the system, built from the entity store.
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx;
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Em2s.Hierarchies
{
    public sealed class HierarchyDefinition
    {
        public HierarchyDefinition(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>A node as seen from outside its hierarchy.</summary>
    public class HierarchyNodeView
    {
        protected readonly List<HierarchyNodeView> children = new();

        public HierarchyNodeView(LocalizableString displayName, Guid id)
        {
            DisplayName = displayName;
            Id = id;
        }

        public Guid Id { get; }
        public LocalizableString DisplayName { get; }
        public IReadOnlyList<HierarchyNodeView> Children => children;

        public virtual EntityBase GetEntity() => null;
    }
}

namespace FendaVia.Influx.Hierarchies
{
    public static class StandardHierarchies
    {
        public const string System = "System";
        public const string Workspace = "WorkspaceHierarchy";
    }

    public static class StandardNodes
    {
        public static readonly Guid ModelsNodeId = new("6d0c3c1e-2f43-4b8e-9a51-0d7f6c1b9a10");
    }

    public interface IHierarchyBuilderExtender
    {
        void Extend(Hierarchy hierarchy);
    }

    public sealed class Hierarchy
    {
        public Hierarchy(string name) => Name = name;

        public string Name { get; }
        public List<HierarchyNode> RootNodes { get; } = new();
    }

    public class HierarchyNode : HierarchyNodeView
    {
        public HierarchyNode(LocalizableString displayName) : this(displayName, Guid.NewGuid())
        {
        }

        public HierarchyNode(LocalizableString displayName, Guid id) : base(displayName, id)
        {
        }

        public void AddChild(HierarchyNode child) => children.Add(child);
    }

    public class EntityHierarchyNode : HierarchyNode
    {
        private readonly EntityBase entity;

        public EntityHierarchyNode(EntityBase entity) : base(LocalizableString.FromText(entity.Name), entity.Id) => this.entity = entity;

        public override EntityBase GetEntity() => entity;
    }
}

namespace FendaVia.Em2s.Execution
{
    public interface IHierarchyService
    {
        HierarchyDefinition GetDefinition(string name);

        /// <summary>The node of the entity in the hierarchy, or null when it is not in it.</summary>
        HierarchyNodeView GetNode(HierarchyDefinition definition, Guid entityId);

        void RegisterHierarchyExtender(string hierarchyName, IHierarchyBuilderExtender extender);

        Hierarchy Build(string hierarchyName);
    }

    /// <summary>The workspace hierarchy follows the parent links of the store's workspace entities; the
    /// system hierarchy has the models root node. Registered extenders are applied at each build.</summary>
    public sealed class HierarchyService : IHierarchyService
    {
        private readonly IEntityStore store;
        private readonly List<(string Name, IHierarchyBuilderExtender Extender)> extenders = new();

        public HierarchyService(IEntityStore store) => this.store = store;

        public HierarchyDefinition GetDefinition(string name) => new(name);

        public HierarchyNodeView GetNode(HierarchyDefinition definition, Guid entityId) =>
            Find(Build(definition.Name).RootNodes, entityId);

        public void RegisterHierarchyExtender(string hierarchyName, IHierarchyBuilderExtender extender) =>
            extenders.Add((hierarchyName, extender));

        public Hierarchy Build(string hierarchyName)
        {
            var hierarchy = new Hierarchy(hierarchyName);
            if (hierarchyName == StandardHierarchies.Workspace)
            {
                var workspace = store.GetEntities<InfluxEntity>().ToList();
                hierarchy.RootNodes.AddRange(workspace.Where(e => !workspace.Contains(e.Parent)).OrderBy(e => e.Name).Select(e => Node(e, workspace)));
            }
            else if (hierarchyName == StandardHierarchies.System)
            {
                hierarchy.RootNodes.Add(new HierarchyNode(LocalizableString.FromText("Models"), StandardNodes.ModelsNodeId));
            }

            extenders.Where(e => e.Name == hierarchyName).ToList().ForEach(e => e.Extender.Extend(hierarchy));
            return hierarchy;
        }

        private static HierarchyNode Node(InfluxEntity entity, List<InfluxEntity> workspace)
        {
            var node = new EntityHierarchyNode(entity);
            workspace.Where(e => e.Parent == entity).OrderBy(e => e.Name).ToList().ForEach(child => node.AddChild(Node(child, workspace)));
            return node;
        }

        private static HierarchyNodeView Find(IEnumerable<HierarchyNodeView> nodes, Guid entityId) =>
            nodes.Select(n => n.GetEntity()?.Id == entityId ? n : Find(n.Children, entityId)).FirstOrDefault(n => n != null);
    }
}

namespace FendaVia.Influx.Em2sExtensions.Hierarchies
{
    public interface IHierarchyGroupProvider
    {
        void RegisterGroup(LocalizableString displayName, Type entityType);
    }

    public sealed class HierarchyGroupProvider : IHierarchyGroupProvider
    {
        public List<(LocalizableString DisplayName, Type EntityType)> Groups { get; } = new();

        public void RegisterGroup(LocalizableString displayName, Type entityType) => Groups.Add((displayName, entityType));
    }
}

namespace FendaVia.Influx.Em2sExtensions.Metadata
{
    public static class EntityNameExtensions
    {
        /// <summary>The names from the root down, joined with '/'.</summary>
        public static string GetInfluxFullName(this EntityBase entity) =>
            entity.Parent is null ? entity.Name : entity.Parent.GetInfluxFullName() + "/" + entity.Name;
    }
}
