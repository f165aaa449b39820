namespace CacheChecker.Core.Models;

/// <summary>
/// On-disk shape of catalog.json: the display groups in order, and the cache entries.
/// </summary>
public sealed class CatalogFile
{
    public List<string> Groups { get; set; } = [];
    /// <summary>
    /// Arrays omitted from the JSON stay empty lists, not null.
    /// </summary>
    public List<CacheEntry> Entries { get; set; } = [];
}
