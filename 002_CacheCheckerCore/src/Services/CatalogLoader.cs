using System.Text.Json;
using System.Text.Json.Serialization;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>Reads the cache catalog embedded in this assembly.</summary>
public static class CatalogLoader
{
    /// <summary>
    /// The same options as the settings file: property names in any case, enums by name.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The built-in catalog.json, its groups in display order.</summary>
    public static CatalogFile LoadBuiltIn()
    {
        using var stream = typeof(CatalogLoader).Assembly.GetManifestResourceStream("catalog.json")!;
        return JsonSerializer.Deserialize<CatalogFile>(stream, Options)!;
    }
}
