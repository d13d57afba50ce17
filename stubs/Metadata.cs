// Stand-in for the host platform: model metadata read by reflection from [DataMember] properties.
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Em2s.Metadata;

public interface IModelMetadata
{
    IEnumerable<TypeMetadata> Types { get; }

    TypeMetadata GetTypeMetadata(Type type);
}

public sealed class TypeMetadata
{
    private readonly Lazy<IReadOnlyList<PropertyMetadata>> properties;

    internal TypeMetadata(Type clrType, ModelMetadata owner)
    {
        ClrType = clrType;
        properties = new(() => ReadProperties(clrType, owner));
    }

    public string Name => ClrType.Name;
    public Type ClrType { get; }
    public IReadOnlyList<PropertyMetadata> Properties => properties.Value;

    private static IReadOnlyList<PropertyMetadata> ReadProperties(Type type, ModelMetadata owner)
    {
        var result = new List<PropertyMetadata>();
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var dataMember = p.GetCustomAttribute<DataMemberAttribute>();
                if (dataMember != null && p.GetIndexParameters().Length == 0 && result.All(r => r.Name != p.Name))
                {
                    result.Add(new PropertyMetadata(p, dataMember.Name ?? p.Name, owner));
                }
            }
        }

        return result;
    }
}

public sealed class PropertyMetadata
{
    private readonly PropertyInfo property;
    private readonly ModelMetadata owner;

    internal PropertyMetadata(PropertyInfo property, string dataMemberName, ModelMetadata owner)
    {
        this.property = property;
        this.owner = owner;
        DataMemberName = dataMemberName;
    }

    public string Name => property.Name;
    public string DataMemberName { get; }
    public TypeMetadata Type => owner.GetTypeMetadata(property.PropertyType);
    public bool IsEntityReference => typeof(IEntityReference).IsAssignableFrom(property.PropertyType);

    public object GetValue(object instance) => property.GetValue(instance);
}

/// <summary>The registered object types, and metadata for any type on request.</summary>
public sealed class ModelMetadata : IModelMetadata
{
    private readonly ConcurrentDictionary<Type, TypeMetadata> all = new();
    private readonly List<TypeMetadata> registered = new();

    public IEnumerable<TypeMetadata> Types => registered;

    public TypeMetadata GetTypeMetadata(Type type) => all.GetOrAdd(type, t => new TypeMetadata(t, this));

    public void Register(Type type)
    {
        var metadata = GetTypeMetadata(type);
        if (!registered.Contains(metadata))
        {
            registered.Add(metadata);
        }
    }
}

public static class ReflectionTools
{
    public static bool IsCollection(Type type) => type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

    public static bool IsEntityCollection(Type type) =>
        IsCollection(type) && type.GetInterfaces().Append(type).Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            && typeof(IEntityReference).IsAssignableFrom(i.GetGenericArguments()[0]));
}

public interface IObjectValidationContext
{
    IModelMetadata ModelMetadata { get; }

    void AddPropertyError(Expression<Func<object>> property, string message);
}

/// <summary>Collects the validation errors of one object.</summary>
public sealed class ObjectValidationContext : IObjectValidationContext
{
    public ObjectValidationContext(IModelMetadata modelMetadata) => ModelMetadata = modelMetadata;

    public IModelMetadata ModelMetadata { get; }
    public List<string> Errors { get; } = new();

    public void AddPropertyError(Expression<Func<object>> property, string message)
    {
        var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
        Errors.Add($"{(body as MemberExpression)?.Member.Name}: {message}");
    }
}
