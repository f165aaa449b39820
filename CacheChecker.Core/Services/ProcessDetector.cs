using System.Diagnostics;

namespace CacheChecker.Core.Services;

/// <summary>
/// Which app-cache clean targets have a process running right now.
/// </summary>
public static class ProcessDetector
{
    /// <summary>
    /// Set of every running process name. One enumeration per scan rather than one
    /// per target, so the per-target check costs nothing.
    /// </summary>
    public static HashSet<string> Snapshot()
    {
        // Case-insensitive, so catalog process names need not match the running process's casing.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            names.Add(p.ProcessName);
            // Each Process holds a handle, so it is released as soon as its name is read.
            p.Dispose();
        }
        return names;
    }

    /// <summary>Which of <paramref name="names"/> are in the snapshot.</summary>
    public static List<string> Running(IEnumerable<string> names, IReadOnlySet<string> snapshot) =>
        names.Where(snapshot.Contains).ToList();
}
