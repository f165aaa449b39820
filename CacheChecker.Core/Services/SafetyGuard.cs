namespace CacheChecker.Core.Services;

/// <summary>
/// The single authority that decides whether a path is deletable. Every service that
/// proposes deleting something must consult this guard first — never delete a path
/// it has not approved.
/// </summary>
public static class SafetyGuard
{
    /// <summary>
    /// Depth counts the drive root as one level. "C:\Temp" has depth 2 and is refused, while
    /// "C:\Temp\x" has depth 3 and is allowed.
    /// </summary>
    private const int MinimumDepth = 3;

    /// <summary>Whether the path can be deleted; when it cannot, <paramref name="reason"/> says why.</summary>
    public static bool IsAllowed(string path, out string reason)
    {
        string full;
        try
        {
            // A malformed path is refused instead of letting the exception reach the caller.
            full = Normalize(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            reason = "invalid path";
            return false;
        }

        var root = Path.GetPathRoot(full) ?? "";
        // UNC paths have a root beginning with "\\" and are refused along with rootless ones.
        if (root.Length == 0 || root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            reason = "only local drive paths are supported";
            return false;
        }

        var segments = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length + 1 < MinimumDepth)
        {
            reason = "path is too close to the drive root";
            return false;
        }

        var rules = Current.Value;
        // Exact entries protect only the folder itself, so deleting something inside them is still
        // allowed.
        if (rules.Exact.Contains(full))
        {
            reason = "protected system or user folder";
            return false;
        }

        // An exception overrides every tree. "profile\.claude\downloads" and its contents stay
        // deletable even though ".claude" is protected.
        var protectedByTree = rules.Exceptions.Any(e => IsSameOrInside(full, e));
        foreach (var folder in rules.Trees)
            if (!protectedByTree && IsSameOrInside(full, folder))
            {
                reason = $"inside protected folder {folder}";
                return false;
            }

        // The segment is matched at any depth, so everything under a ".dropbox.cache" folder is
        // refused too.
        if (segments.Any(s => s.Equals(".dropbox.cache", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "Dropbox manages its own cache";
            return false;
        }

        // The extension test applies to folders as well as files.
        var extension = Path.GetExtension(full);
        if (extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase))
        {
            reason = "virtual disk images are never deleted";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// True when <paramref name="path"/> may be measured rather than deleted: it is deletable, or it
    /// lies underneath one of the caller's <paramref name="measureRoots"/> — a disk root or the
    /// profile folder — which the guard otherwise refuses.
    /// </summary>
    public static bool IsAllowedToMeasure(string path, IEnumerable<string> measureRoots)
    {
        // Anything deletable is also measurable, so only refused paths need the checks below.
        if (IsAllowed(path, out _))
            return true;
        string full;
        try { full = Normalize(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        var root = Path.GetPathRoot(full) ?? "";
        // A bare drive root has nothing underneath it worth measuring.
        if (root.Length == 0 || (root.StartsWith(@"\\", StringComparison.Ordinal)) || full.Length <= root.Length)
            return false;
        // An exact-protected folder is never measured, even when it lies inside a measure root.
        if (Current.Value.Exact.Contains(full))
            return false;
        foreach (var measureRoot in measureRoots)
        {
            string rootPath;
            try { rootPath = Normalize(measureRoot); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (IsSameOrInside(full, rootPath))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The appended separator keeps "C:\foo" from matching "C:\foobar". A drive root, the only
    /// normalized path that still ends in a separator, gets none appended.
    /// </summary>
    private static bool IsSameOrInside(string full, string folder) =>
        full.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || full.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing separators are trimmed so "C:\x\" and "C:\x" compare equal in set lookups and
    /// prefix tests. A drive root keeps its separator.
    /// </summary>
    internal static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Protected paths are derived from the system's own knowledge of the shell folders,
    /// so they are correct on any drive and for any user profile.
    /// </summary>
    private static Rules BuildRules()
    {
        static string F(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

        var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var trees = new List<string>();
        // GetFolderPath returns an empty string for a folder this system lacks, and such entries
        // are skipped rather than protecting a blank path.
        void E(string? path) { if (!string.IsNullOrWhiteSpace(path)) exact.Add(Normalize(path)); }
        void T(string? path) { if (!string.IsNullOrWhiteSpace(path)) trees.Add(Normalize(path)); }

        var profile = F(Environment.SpecialFolder.UserProfile);
        var local = F(Environment.SpecialFolder.LocalApplicationData);
        var windows = F(Environment.SpecialFolder.Windows);
        var common = F(Environment.SpecialFolder.CommonApplicationData);
        var system = F(Environment.SpecialFolder.System);
        // The fallback is used only if the Windows folder yields no root.
        var windowsRoot = Path.GetPathRoot(windows) ?? @"C:\";

        // Drive roots are system state, never user caches.
        foreach (var drive in DriveInfo.GetDrives())
            E(drive.Name);

        // Common-ancestor directories: they may hold caches, but are never
        // deleted themselves.
        E(profile);
        E(Path.Combine(profile, "AppData"));
        E(Path.Combine(profile, "AppData", "LocalLow"));
        E(F(Environment.SpecialFolder.ApplicationData));
        E(local);
        E(common);
        E(windows);
        E(system);
        E(F(Environment.SpecialFolder.SystemX86));
        E(F(Environment.SpecialFolder.ProgramFiles));
        E(F(Environment.SpecialFolder.ProgramFilesX86));
        E(Path.Combine(windowsRoot, "Users"));
        E(Path.Combine(local, "Packages"));
        E(Path.Combine(local, "Microsoft"));
        E(Path.Combine(local, "Microsoft", "Windows"));

        // Whole user-data trees: nothing inside is ever a cache.
        T(F(Environment.SpecialFolder.Desktop));
        T(F(Environment.SpecialFolder.MyDocuments));
        T(F(Environment.SpecialFolder.MyPictures));
        T(F(Environment.SpecialFolder.MyMusic));
        T(F(Environment.SpecialFolder.MyVideos));
        T(Path.Combine(profile, "Downloads"));
        T(Environment.GetEnvironmentVariable("OneDrive"));
        T(Path.Combine(profile, ".claude"));
        T(Path.Combine(profile, ".ssh"));

        // OS, driver and servicing state.
        T(Path.Combine(windows, "WinSxS"));
        T(Path.Combine(windows, "Installer"));
        T(Path.Combine(windows, "SoftwareDistribution", "DataStore"));
        T(Path.Combine(windows, "assembly"));
        T(Path.Combine(system, "catroot2"));
        T(Path.Combine(system, "DriverStore"));
        T(Path.Combine(system, "config"));
        T(Path.Combine(common, "Package Cache"));
        T(Path.Combine(common, "Microsoft", "Windows Defender"));
        T(Path.Combine(windowsRoot, "Windows.old"));
        T(Path.Combine(windowsRoot, "$Windows.~BT"));
        T(Path.Combine(windowsRoot, "$Windows.~WS"));
        T(Path.Combine(windowsRoot, "System Volume Information"));
        T(Path.Combine(local, "Microsoft", "Windows", "WebCache"));

        // App-owned files: no safe way to clean them from the outside.
        T(Path.Combine(local, "Microsoft", "Office", "16.0", "OfficeFileCache"));
        T(Path.Combine(local, "Docker"));

        // Inside an otherwise-protected user folder, but still deletable.
        var exceptions = new List<string> { Normalize(Path.Combine(profile, ".claude", "downloads")) };

        return new Rules(exact, trees, exceptions);
    }

    /// <summary>
    /// The rules are built once, on first use, and are not rebuilt for the life of the process.
    /// </summary>
    private static readonly Lazy<Rules> Current = new(BuildRules);

    private sealed record Rules(HashSet<string> Exact, List<string> Trees, List<string> Exceptions);
}
