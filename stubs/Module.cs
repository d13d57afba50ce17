// Stand-in for the host platform: the module contract, its lifecycle contexts and the configurator.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Lordetro.Em2s.ExtensibilityModel;

namespace FendaVia.Influx.Module
{
    /// <summary>A module that the host loads; the host calls its lifecycle in order.</summary>
    public abstract class InfluxModule
    {
        public virtual void Setup(ExecutionApplicationModuleSetup setup)
        {
        }

        public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        public void ConfigureMvc(IMvcBuilder builder) => OnConfigureMvc(builder);

        public virtual void Starting(IExecutionApplicationModuleStartingContext context)
        {
        }

        public virtual void Started(IExecutionApplicationModuleStartedContext context)
        {
        }

        protected virtual void OnInitialize(RuntimeInitializationContext context)
        {
        }

        protected virtual void OnConfigureMvc(IMvcBuilder builder)
        {
        }
    }

    public sealed class InfluxCoreModule : InfluxModule
    {
    }
}

namespace Lordetro.Em2s.ExtensibilityModel
{
    public sealed class ExecutionApplicationModuleSetup
    {
        public ExecutionApplicationModuleSetup(IServiceCollection services) => Services = services;

        public IServiceCollection Services { get; }
    }

    public interface IExecutionApplicationModuleStartingContext
    {
        T GetService<T>();
    }

    public interface IExecutionApplicationModuleStartedContext : IExecutionApplicationModuleStartingContext
    {
        IEntityStore EntityStore { get; }
    }

    public sealed class ExecutionApplicationModuleContext : IExecutionApplicationModuleStartedContext
    {
        private readonly IServiceProvider services;

        public ExecutionApplicationModuleContext(IServiceProvider services) => this.services = services;

        public IEntityStore EntityStore => GetService<IEntityStore>();

        public T GetService<T>() => services.GetRequiredService<T>();
    }
}

namespace Lordetro.Em2s.Execution.Entity
{
    using Lordetro.Em2s.ExtensibilityModel;

    public static class EntityStoreServiceExtensions
    {
        /// <summary>Registers a singleton service in the host's container.</summary>
        public static void RegisterEntityStoreService<TService, TImplementation>(this ExecutionApplicationModuleSetup setup)
            where TService : class
            where TImplementation : class, TService =>
            setup.Services.AddSingleton<TService, TImplementation>();
    }
}

namespace FendaVia.Em2s.Runtime
{
    public sealed class RuntimeFeatures
    {
        private readonly Dictionary<Type, object> features = new();

        public T Get<T>() where T : new()
        {
            if (!features.TryGetValue(typeof(T), out var feature))
            {
                features[typeof(T)] = feature = new T();
            }

            return (T)feature;
        }
    }

    public sealed class RuntimeInitializationContext
    {
        public RuntimeFeatures Features { get; } = new();
    }
}

namespace Lordetro.Em2s.Application.Configurator
{
    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService metadataService);
    }

    public interface IConfigurationTreeServiceBuilder
    {
        void Configure(IConfigurationTreeService treeService);
    }

    /// <summary>What a module registers with the configurator.</summary>
    public sealed class ConfiguratorOptions
    {
        public List<Type> ObjectTypes { get; } = new();
        public List<Type> FormMetadataBuilders { get; } = new();
        public List<Type> TreeBuilders { get; } = new();

        public void RegisterObjectEntitiesFromAssembly(Assembly assembly) =>
            ObjectTypes.AddRange(assembly.GetTypes().Where(t => typeof(EntityBase).IsAssignableFrom(t) && !t.IsAbstract && !ObjectTypes.Contains(t)));

        public void RegisterObject<T>()
        {
            if (!ObjectTypes.Contains(typeof(T)))
            {
                ObjectTypes.Add(typeof(T));
            }
        }

        public void RegisterConfiguratorFormMetadataBuilder<T>() where T : IFormMetadataBuilder, new() => FormMetadataBuilders.Add(typeof(T));

        public void RegisterConfiguratorTreeBuilder<T>() where T : IConfigurationTreeServiceBuilder, new() => TreeBuilders.Add(typeof(T));
    }

    public static class ConfiguratorFeatureExtensions
    {
        public static void Configurator(this RuntimeFeatures features, Action<ConfiguratorOptions> configure) => configure(features.Get<ConfiguratorOptions>());
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public sealed class FormField
    {
        public PropertyInfo Property { get; init; }
        public bool Visible { get; init; }
        public string Group { get; init; }

        /// <summary>The display name from the property's LocalizableDisplayName, else its name.</summary>
        public string DisplayName => Property.GetCustomAttribute<LocalizableDisplayNameAttribute>()?.DisplayName ?? Property.Name;
    }

    public interface IFormMetadataService
    {
        FormMetadata<T> ForType<T>();
    }

    public sealed class FormMetadataService : IFormMetadataService
    {
        public Dictionary<Type, List<FormField>> Forms { get; } = new();

        public FormMetadata<T> ForType<T>()
        {
            if (!Forms.TryGetValue(typeof(T), out var fields))
            {
                Forms[typeof(T)] = fields = new();
            }

            return new FormMetadata<T>(fields);
        }
    }

    /// <summary>The fields of one type's form, in the order they are declared.</summary>
    public sealed class FormMetadata<T>
    {
        private readonly List<FormField> fields;
        private string group;

        internal FormMetadata(List<FormField> fields) => this.fields = fields;

        public FormMetadata<T> Show(Expression<Func<T, object>> property) => Add(property, true);

        public FormMetadata<T> Hide(Expression<Func<T, object>> property) => Add(property, false);

        public FormMetadata<T> BeginGroup(string name)
        {
            group = name;
            return this;
        }

        public FormMetadata<T> EndGroup()
        {
            group = null;
            return this;
        }

        private FormMetadata<T> Add(Expression<Func<T, object>> property, bool visible)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            fields.Add(new FormField { Property = (PropertyInfo)((MemberExpression)body).Member, Visible = visible, Group = group });
            return this;
        }
    }
}

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree
{
    public class ConfigurationTreeNode
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; init; }
        public LocalizableString DisplayName { get; init; }
        public Guid ParentId { get; set; }
    }

    /// <summary>A node that lists the entities of one type.</summary>
    public sealed class EntityContainerNode : ConfigurationTreeNode
    {
        public Type EntityType { get; init; }
        public bool HierarchicalMode { get; init; }

        public static Builder Create<T>() => new(typeof(T));

        public sealed class Builder(Type entityType)
        {
            private bool hierarchicalMode = true;
            private LocalizableString displayName;
            private string name;

            public Builder WithHierarchicalMode(bool value) { hierarchicalMode = value; return this; }
            public Builder WithDisplayName(LocalizableString value) { displayName = value; return this; }
            public Builder WithName(string value) { name = value; return this; }

            public EntityContainerNode Build() => new() { EntityType = entityType, HierarchicalMode = hierarchicalMode, DisplayName = displayName, Name = name };
        }
    }

    public interface IConfigurationTreeService
    {
        IReadOnlyList<ConfigurationTreeNode> Nodes { get; }

        void AddNode(ConfigurationTreeNode node, Guid parentId);
    }

    public sealed class ConfigurationTreeService : IConfigurationTreeService
    {
        private readonly List<ConfigurationTreeNode> nodes = new();

        public IReadOnlyList<ConfigurationTreeNode> Nodes => nodes;

        public void AddNode(ConfigurationTreeNode node, Guid parentId)
        {
            node.ParentId = parentId;
            nodes.Add(node);
        }
    }
}

namespace FendaVia.Influx.Configuration
{
    using FendaVia.Influx.Hierarchies;

    public static class ConfigurationTreeExtensions
    {
        /// <summary>The tree's models node, which has the id of the standard models node.</summary>
        public static ConfigurationTreeNode GetModelsNode(this IConfigurationTreeService treeService) =>
            treeService.Nodes.Single(n => n.Id == StandardNodes.ModelsNodeId);
    }
}
