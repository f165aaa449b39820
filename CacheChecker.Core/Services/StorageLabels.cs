namespace CacheChecker.Core.Services;

/// <summary>
/// Names the Storage page's folders after the catalogue entries whose paths they are or hold.
/// Paths compare ignoring case and a trailing separator.
/// </summary>
public sealed class StorageLabels(string profile, IEnumerable<(string Path, string Name)> owners)
{
    private readonly List<(string Path, string Name)> _owners = owners.ToList();

    /// <summary>The names of the entries whose path is this folder, or null.</summary>
    public string? CacheFor(string? path) =>
        path is null ? null : Join(_owners.Where(o => StoragePlan.Same(o.Path, path)));

    /// <summary>
    /// "Holds caches: " and the names of the entries deeper inside this folder, or null. The
    /// profile and the folders above it hold everything, so they get none.
    /// </summary>
    public string? NoteFor(string? path) =>
        path is null || StoragePlan.Within(profile, path)
            ? null
            : Join(_owners.Where(o => StoragePlan.Within(o.Path, path) && !StoragePlan.Same(o.Path, path))) is { } names
                ? "Holds caches: " + names
                : null;

    private static string? Join(IEnumerable<(string Path, string Name)> found)
    {
        var names = found.Select(o => o.Name).Distinct().ToList();
        return names.Count > 0 ? string.Join(", ", names) : null;
    }
}
