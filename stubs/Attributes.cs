// Stand-in for the host platform: configuration attributes. Each keeps its arguments; the configurator reads them.
namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigurationPersistableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PositiveValueAttribute : Attribute
    {
        public PositiveValueAttribute(bool strictlyPositive) => StrictlyPositive = strictlyPositive;

        public bool StrictlyPositive { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredEntityReferenceAttribute : Attribute
    {
    }
}

namespace FendaVia.Em2s.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotEmptyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AllowStartingOrEndingWildCardAttribute : Attribute
    {
    }
}

namespace FendaVia.Influx.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StandardASCIIStringAttribute : Attribute
    {
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type moduleType) => ModuleType = moduleType;

        public Type ModuleType { get; }
    }
}
