using System.Text.Json;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>Reads the cache catalog embedded in this assembly.</summary>
public static class CatalogLoader
{
    /// <summary>
    /// The built-in catalog.json, its groups in display order, read with the settings file's
    /// options: property names in any case, enums by name.
    /// </summary>
    public static CatalogFile LoadBuiltIn()
    {
        using var stream = typeof(CatalogLoader).Assembly.GetManifestResourceStream("catalog.json")!;
        return JsonSerializer.Deserialize<CatalogFile>(stream, SettingsStore.Options)!;
    }
}
