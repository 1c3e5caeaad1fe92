/*
 * Shared Newtonsoft.Json settings for compact camelCase JSON: enums written as camelCase strings,
 * null values and reference loops skipped, and PrivateSetterContractResolver used for contracts.
 */
using JsonNet.ContractResolvers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace cyrelor.Shared.Extensions;

public static class JsonExtensions
{
    private static readonly CamelCaseNamingStrategy NamingStrategy = new();
    /// <summary>
    /// The true argument lets integer values still be read back as enums, while writing uses
    /// camelCase names.
    /// </summary>
    private static readonly StringEnumConverter EnumConverter = new(NamingStrategy, true);
    private static readonly PrivateSetterContractResolver ContractResolver = new()
    {
        NamingStrategy = NamingStrategy
    };

    /// <summary>
    /// Lazy builds the settings once on first use and shares them across all FromJson and ToJson
    /// calls.
    /// </summary>
    private static readonly Lazy<JsonSerializerSettings> LazySettings = new(() => new JsonSerializerSettings().Configure());

    public static T? FromJson<T>(this string value)
    {
        return value is null 
            ? default 
            : JsonConvert.DeserializeObject<T>(value, LazySettings.Value);
    }

    public static string? ToJson<T>(this T value)
    {
        return value is null 
            ? null 
            : JsonConvert.SerializeObject(value, LazySettings.Value);
    }

    /// <summary>
    /// Changes and returns the given settings object, so callers can also apply it to settings they
    /// create themselves.
    /// </summary>
    public static JsonSerializerSettings Configure(this JsonSerializerSettings settings)
    {
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        settings.PreserveReferencesHandling = PreserveReferencesHandling.None;
        settings.NullValueHandling = NullValueHandling.Ignore;
        settings.Formatting = Formatting.None;
        settings.ContractResolver = ContractResolver;
        settings.Converters.Add(EnumConverter);
        return settings;
    }
}
