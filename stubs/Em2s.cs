// Stand-in for the host platform: the core entity model and helpers that the module uses.
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace FendaVia.Em2s;

public interface IEntityBase
{
    Guid Id { get; }
    string Name { get; }
}

/// <summary>An entity of the store. Attached properties are kept with the entity but are not data members.</summary>
[DataContract(Namespace = "http://schemas.example/em2s")]
public abstract class EntityBase : IEntityBase
{
    [DataMember] public Guid Id { get; set; } = Guid.NewGuid();
    [DataMember] public string Name { get; set; }
    [DataMember] public string Description { get; set; }
    [DataMember] public string Mnemonic { get; set; }
    [DataMember] public EntityBase Parent { get; set; }
    [JsonProperty] public List<object> AttachedProperties { get; set; } = new();

    public T AttachedProperty<T>() where T : class => AttachedProperties.OfType<T>().FirstOrDefault();

    public override string ToString() => Name;
}

public interface IEntityReference
{
    IEntityBase Instance { get; }
}

public class EntityReference<T> : IEntityReference where T : class, IEntityBase
{
    public T Instance { get; set; }

    IEntityBase IEntityReference.Instance => Instance;
}

/// <summary>A text read from a resource when it is shown, or a fixed text.</summary>
public sealed class LocalizableString
{
    private readonly Func<string> read;

    private LocalizableString(Func<string> read) => this.read = read;

    public static LocalizableString FromResource(Type resourceType, string resourceName) =>
        new(() => ResourceText(resourceType, resourceName));

    public static LocalizableString FromResource(Expression<Func<string>> resource) => new(resource.Compile());

    public static LocalizableString FromText(string text) => new(() => text);

    internal static string ResourceText(Type resourceType, string resourceName) =>
        resourceType.GetProperty(resourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as string ?? resourceName;

    public override string ToString() => read();
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class LocalizableDisplayNameAttribute : Attribute
{
    public LocalizableDisplayNameAttribute(Type resourceType, string resourceName)
    {
        ResourceType = resourceType;
        ResourceName = resourceName;
    }

    public Type ResourceType { get; }
    public string ResourceName { get; }
    public string DisplayName => LocalizableString.ResourceText(ResourceType, ResourceName);
}

/// <summary>Asks the host for Newtonsoft JSON input and output on a controller.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class NewtonsoftJsonConventionAttribute : Attribute
{
}

public static class ValidationHelper
{
    public static void IsNotNull<T>(this T value, string? parameterName = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(parameterName);
        }
    }
}

public static class StringHelper
{
    public static string FormatCurrentCulture(this string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);
    public static string FormatCurrentUICulture(this string format, params object[] args) => string.Format(CultureInfo.CurrentUICulture, format, args);
    public static string FormatInvariantCulture(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
}

public static class PathHelper
{
    public static string CombineUrl(params string[] parts) => string.Join('/', parts.Select(p => p.Trim('/')));

    public static string GetValidStringForFileName(string value) =>
        string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>Rounds to the nearest multiple of the interval.</summary>
    public static DateTime RoundDate(this DateTime time, TimeSpan interval) =>
        new((time.Ticks + interval.Ticks / 2) / interval.Ticks * interval.Ticks, time.Kind);
}

public static class WebServiceValidationHelper
{
    public static Guid ParseGuidId(string id, string parameterName) =>
        Guid.TryParse(id, out var guid) ? guid : throw new ArgumentException($"'{id}' is not a valid identifier.", parameterName);
}

public static class EnumerableExtensions
{
    public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult?> selector)
        where TResult : class => source.Select(selector).Where(r => r is not null)!;

    public static IEnumerable<T> SelectNonNull<T>(this IEnumerable<T?> source) where T : class => source.Where(r => r is not null)!;

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}

public static class ServiceProviderExtensions
{
    public static T GetService<T>(this IServiceProvider provider) => (T)provider.GetService(typeof(T));
}

public static class TraceSourceExtensions
{
    public static TraceSource Create(this string name) => new(name);
}
