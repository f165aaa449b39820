namespace CacheChecker.Core.Models;

/// <summary>One row on the Memory page — an application holding physical RAM.</summary>
/// <remarks>Windows lists an app's windows and its background helpers as separate
/// processes, so the page rolls them up by name: fifty processes of one browser read as
/// a single row holding fifty processes' worth of memory.</remarks>
public sealed record AppMemory(string Name, long WorkingSet, int ProcessCount)
{
    /// <summary>Rolls a flat list of named working sets up by application name.</summary>
    /// <param name="processes">(name, working set) pairs, one per process.</param>
    /// <param name="count">Rows to keep; the rest are dropped.</param>
    /// <returns>Applications, largest first, at most <paramref name="count"/> of them.</returns>
    public static List<AppMemory> Group(IEnumerable<(string Name, long WorkingSet)> processes, int count) =>
        processes
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppMemory(g.First().Name, g.Sum(p => p.WorkingSet), g.Count()))
            .OrderByDescending(a => a.WorkingSet).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .Take(count).ToList();
}
