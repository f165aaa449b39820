namespace CacheChecker.Core.Models;

/// <summary>
/// One named part of a cache entry.
/// </summary>
public sealed class CacheSplit
{
    /// <summary>Label shown next to the size, e.g. "Maps".</summary>
    public string Name { get; set; } = "";
    /// <summary>Path suffixes that select the children belonging to this split.</summary>
    public List<string> Match { get; set; } = [];
}

/// <summary>
/// One clean target read from catalog.json. Properties omitted from the JSON keep the defaults
/// shown, so lists are empty rather than null. An omitted Strategy takes the enum's zero value.
/// </summary>
public sealed class CacheEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Warning { get; set; }
    public bool RequiresAdmin { get; set; }
    public bool DefaultChecked { get; set; }
    public List<string> Paths { get; set; } = [];
    public List<string> FilePatterns { get; set; } = [];
    public List<string> ExcludePatterns { get; set; } = [];
    public List<string> CloseProcesses { get; set; } = [];
    /// <summary>Named parts of this entry, each selected by path suffix.</summary>
    public List<CacheSplit> Splits { get; set; } = [];
    public bool AgeFilter { get; set; }
    /// <summary>How to empty this target: delete its contents or delegate to a vendor command.</summary>
    public CleanStrategy Strategy { get; set; }
    /// <summary>Vendor CLI executable for <see cref="CleanStrategy.Command"/> targets (name or path).</summary>
    public string? Command { get; set; }
    /// <summary>Arguments passed after <see cref="Command"/>.</summary>
    public string? CommandArgs { get; set; }
    /// <summary>
    /// Command shown for manual cleanup when the target could not be cleared automatically.
    /// </summary>
    public string? ManualCommand { get; set; }
    public bool SizeOnDisk { get; set; }
    public bool KeepNewest { get; set; }
    public bool NewestOnly { get; set; }
    public ItemizeKind? Itemize { get; set; }
    public string? OverrideEnvVar { get; set; }
    /// <summary>
    /// Windows services (by service name, not display name) to stop before cleaning and start
    /// again afterwards. Only services that were running are stopped and restarted.
    /// </summary>
    public List<string> StopServices { get; set; } = [];
}
