namespace CacheChecker.ViewModels;

/// <summary>
/// The Storage page's number lines: a folder's size and its share of the disk.
/// </summary>
public static class StorageFormat
{
    /// <summary>
    /// A size in whole gigabytes from 10 GB, with one decimal from 1 GB,
    /// in whole megabytes from 1 MB, and "&lt;1 MB" below that.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 10_000_000_000 => $"{bytes / 1e9:0} GB",
        >= 1_000_000_000 => $"{bytes / 1e9:0.0} GB",
        >= 1_000_000 => $"{bytes / 1e6:0} MB",
        _ => "<1 MB",
    };

    /// <summary>"N % of disk" against the whole-disk total; empty before a read has one.</summary>
    public static string Share(long bytes, long total) =>
        total <= 0 ? "" : 100.0 * bytes / total is var pct and >= 1
            ? $"{pct:0} % of disk" : "<1 % of disk";
}

/// <summary>
/// One crumb of the drill's path bar: a name and its level.
/// <see cref="ShowSeparator"/> puts a separator before it, and
/// <see cref="IsCurrent"/> marks the crumb that ends the line, which is
/// the only one that is not a link.
/// </summary>
public sealed record StorageCrumb(string Name, int Level, bool ShowSeparator = false, bool IsCurrent = false)
{
    /// <summary>
    /// CanExecute is false by default, so every crumb is a link unless the caller marks the last
    /// one as current.
    /// </summary>
    public bool IsLink => !IsCurrent;
}
