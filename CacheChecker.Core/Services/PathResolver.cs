using System.IO.Enumeration;
using System.Text.RegularExpressions;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>
/// Turns a template path (absolute, environment variables, <c>{a,b}</c> braces,
/// <c>*</c>/<c>?</c> wildcards) into the concrete paths that exist on this
/// machine.
/// </summary>
public sealed partial class PathResolver(
    Func<string, string?>? getEnv = null,
    Func<IReadOnlyList<SyncRoot>>? syncRoots = null)
{
    private const string SyncRootToken = "%SyncRoot:";

    private readonly Func<string, string?> _getEnv = getEnv
        ?? Environment.GetEnvironmentVariable;

    /// <summary>Known sync-provider roots. Injected so tests never depend on
    /// the machine's actual OneDrive/Dropbox setup.</summary>
    public Func<IReadOnlyList<SyncRoot>> SyncRoots { get; } = syncRoots
        ?? Services.SyncRoots.Current;

    [GeneratedRegex(@"%([^%]+)%")]
    private static partial Regex EnvVar();

    /// <summary>Paths a definition claims on this machine, in template order,
    /// de-duplicated, filtered through its <c>Exclude</c> list, and trimmed per
    /// any retention mode.</summary>
    public IReadOnlyList<string> Resolve(CacheEntry entry)
    {
        // A set, fully qualified OverrideEnvVar value becomes the root of every
        // template; anything else leaves the templates unchanged.
        IEnumerable<string> source = entry.Paths;
        if (string.IsNullOrWhiteSpace(entry.OverrideEnvVar) is false)
        {
            var custom = _getEnv(entry.OverrideEnvVar);
            // Empty or relative values leave the templates unchanged.
            if (custom is { Length: > 0 } && Path.IsPathFullyQualified(custom))
                source = entry.Paths.Select(t => OverrideTemplate(t, custom));
        }

        // Paths differing only in case are kept once, in the form first found.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();
        foreach (var template in source)
            foreach (var variant in ExpandBraces(template).SelectMany(ExpandSyncRoots))
            {
                var expanded = ExpandEnvironment(variant);
                // Only this expansion is skipped; other brace alternatives of the same template
                // still resolve.
                if (expanded is null) continue; // unset variable: definition doesn't apply
                foreach (var path in ExpandWildcards(expanded))
                    if (IsExcluded(entry, path) is false && seen.Add(path))
                        found.Add(path);
            }

        // KeepNewest is checked first and wins over NewestOnly; it yields only the older copies,
        // never the newest one.
        if (entry.KeepNewest)
            return KeepOlderVersions(found);
        return entry.NewestOnly
            ? NewestVersionsOnly(found)
            : found;
    }

    /// <summary>Expands the synthetic <c>%SyncRoot:&lt;provider&gt;%</c> token into
    /// one concrete path per matching provider root on this machine; any other
    /// template passes straight through. <c>other</c> matches every known root
    /// outside the named providers.
    /// </summary>
    private IEnumerable<string> ExpandSyncRoots(string template)
    {
        if (template.StartsWith(SyncRootToken, StringComparison.OrdinalIgnoreCase) is false)
            // Not a syncroot template: pass straight through.
            return [template];

        var end = template.IndexOf('%', SyncRootToken.Length);
        // A token with no closing '%' yields no paths at all.
        if (end < 0)
            return [];
        var provider = template[SyncRootToken.Length..end];
        // The tail is appended as written, so it needs its own leading separator: root "D:\Sync"
        // with "%SyncRoot:x%\cache" gives "D:\Sync\cache".
        var tail = template[(end + 1)..];

        // Roots whose own path still holds a token or wildcard are skipped.
        return SyncRoots()
            .Where(r => (provider.Equals("other", StringComparison.OrdinalIgnoreCase)
                    ? Services.SyncRoots.Named.Contains(r.Provider, StringComparer.OrdinalIgnoreCase) is false
                    : r.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase))
                && r.Path.IndexOfAny(['%', '*', '?']) < 0)
            .Select(r => r.Path + tail);
    }

    /// <summary>
    /// The final segment of a template path, ignoring trailing separators.
    /// </summary>
    public static string LastSegment(string template)
    {
        var trimmed = template.TrimEnd('/', '\\');
        // With no separator LastIndexOfAny gives -1, so the whole string is returned; "C:\a\b\"
        // gives "b".
        return trimmed[(trimmed.LastIndexOfAny(['/', '\\']) + 1)..];
    }

    /// <summary>What <c>OverrideEnvVar</c> substitutes for each template. A
    /// wildcard final segment is kept beneath the variable's value
    /// (<c>%TEMP%\playwright-transform-*</c> →
    /// <c>$ROOT/playwright-transform-*</c>); a literal one is replaced
    /// by the value outright.</summary>
    private static string OverrideTemplate(string template, string custom)
    {
        var last = LastSegment(template);
        return last.AsSpan().IndexOfAny('*', '?') >= 0 ? Path.Combine(custom, last) : custom;
    }

    /// <summary>
    /// Groups by parent directory and letter prefix, ignoring case, and drops each group's highest
    /// version, so a lone copy and unversioned paths yield nothing; Tool2023.3 and Tool2024.1 in
    /// one folder give just Tool2023.3.
    /// </summary>
    internal static List<string> KeepOlderVersions(IEnumerable<string> paths) =>
        [.. paths
            .Select(p => (path: p, version: ParseVersioned(Path.GetFileName(p))))
            .Where(x => x.version is not null)
            .GroupBy(x => (Path.GetDirectoryName(x.path)!.ToLowerInvariant(),
                           x.version!.Value.name.ToLowerInvariant()))
            .SelectMany(g => g.OrderBy(x => x.version!.Value.version).SkipLast(1).Select(x => x.path))
            .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Keeps only the newest version of each independently versioned
    /// directory group (<c>versioningschemes</c> mode); paths outside any
    /// versioned directory are kept. Versions are compared as
    /// <see cref="Version"/>s.</summary>
    internal static List<string> NewestVersionsOnly(IReadOnlyList<string> paths)
    {
        // Each path is keyed by its nearest versioned ancestor-or-self.
        var withVersions = paths.Select(p => (path: p, version: VersionedPath(p))).ToList();

        var newest = withVersions
            .Where(t => t.version is not null)
            .GroupBy(t => (Path.GetDirectoryName(t.version!.Value.path)!.ToLowerInvariant(),
                           t.version!.Value.name.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.Max(t => t.version!.Value.version));

        // Every versioned tuple added its own key above, so this lookup cannot miss; all paths
        // beneath the newest ancestor are kept.
        return [.. withVersions
            .Where(t => t.version is null ||
                        newest[(Path.GetDirectoryName(t.version.Value.path)!.ToLowerInvariant(),
                                t.version.Value.name.ToLowerInvariant())] == t.version.Value.version)
            .Select(t => t.path)];
    }

    /// <summary>Splits a name such as <c>Product2024.1</c> into its leading
    /// letters and its dotted version (two to four numeric parts, the first
    /// four digits long), or null for any other shape.</summary>
    private static (string name, Version version)? ParseVersioned(string name)
    {
        var letters = 0;
        while (letters < name.Length && char.IsAsciiLetter(name[letters])) letters++;
        var numeric = name[letters..];
        var parts = numeric.Split('.');
        // "Go1.21" fails on its two-digit first part and "2024.1" fails for lack of leading
        // letters.
        if (letters == 0 || parts.Length is < 2 or > 4
            || parts[0].Length != 4
            || parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)) is false)
            return null;
        // Leading zeros vanish in parsing, so 2024.01 and 2024.1 compare as equal versions.
        return Version.TryParse(numeric, out var v) ? (name[..letters], v) : null;
    }

    private static bool IsExcluded(CacheEntry entry, string path)
    {
        if (entry.ExcludePatterns.Count == 0) return false;
        var name = Path.GetFileName(path);
        // Only the final name is matched, case-insensitively by default; exclusion runs before
        // de-duplication and version narrowing, so an excluded copy never counts as the newest.
        return entry.ExcludePatterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name));
    }

    /// <summary>
    /// Expands <c>%VAR%</c> tokens. Returns <c>null</c> if any referenced
    /// variable is unset or empty — we do not guess.
    /// </summary>
    public string? ExpandEnvironment(string path)
    {
        var missing = false;
        var expanded = EnvVar().Replace(path, m =>
        {
            var value = _getEnv(m.Groups[1].Value);
            // Empty counts as unset; "%%" and a lone '%' never match the pattern and stay literal.
            if (string.IsNullOrEmpty(value)) { missing = true; return ""; }
            return value;
        });
        return missing ? null : expanded;
    }

    /// <summary>Expands <c>{a,b}</c> brace alternations.</summary>
    public static IEnumerable<string> ExpandBraces(string template)
    {
        var open = template.IndexOf('{');
        var close = open < 0 ? -1 : template.IndexOf('}', open);
        if (close < 0) { yield return template; yield break; }

        var prefix = template[..open];
        var options = template[(open + 1)..close].Split(',');
        // The remainder is expanded once (ToList) and the first brace group varies fastest, so
        // "a{1,2}b{x,y}" yields a1bx, a2bx, a1by, a2by.
        foreach (var rest in ExpandBraces(template[(close + 1)..]).ToList())
            foreach (var choice in options)
                yield return prefix + choice + rest;
    }

    /// <summary>
    /// Expands <c>*</c> and <c>?</c> wildcards segment by segment. Literal
    /// segments are kept only where they exist; wildcard segments match what
    /// the directory holds. Files match only in the final segment.
    /// </summary>
    public static List<string> ExpandWildcards(string path)
    {
        // Normalise once so '.', '..' and doubled separators are resolved.
        string full;
        try
        {
            // Relative paths resolve against the current directory here.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            return [];
        }
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) return [];

        var segments = full[root.Length..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // A path that reduces to a bare root yields nothing, so a template never claims a whole
        // drive.
        if (segments.Length == 0) return [];

        var frontier = new List<string> { root };
        for (var i = 0; i < segments.Length && frontier.Count > 0; i++)
        {
            var segment = segments[i];
            var isLast = i == segments.Length - 1;
            var wildcards = segment.AsSpan().IndexOfAny('*', '?') >= 0;
            var next = new List<string>();

            foreach (var dir in frontier)
            {
                if (wildcards)
                {
                    // The file system matches the segment as a simple expression.
                    try
                    {
                        // AddRange drains the lazy enumeration inside the try, so errors raised
                        // while iterating are caught too; directories added before a failing file
                        // enumeration are kept.
                        next.AddRange(Directory.EnumerateDirectories(dir, segment));
                        if (isLast) next.AddRange(Directory.EnumerateFiles(dir, segment));
                    }
                    // A directory that cannot be read matches nothing.
                    catch (Exception ex) when (
                        ex is IOException
                        or UnauthorizedAccessException) { }
                    continue;
                }

                var candidate = Path.Combine(dir, segment);
                if (Directory.Exists(candidate) || isLast && File.Exists(candidate))
                    next.Add(candidate);
            }

            frontier = next;
        }
        return frontier;
    }

    /// <summary>The nearest ancestor-or-self of <paramref name="path"/> whose
    /// name is versioned, with its name and version; null if there is none.</summary>
    internal static (string path, string name, Version version)? VersionedPath(string path)
    {
        // GetDirectoryName returns null at the root, which ends the walk.
        for (var cur = path; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
        {
            if (ParseVersioned(Path.GetFileName(cur)) is { } versioned)
                return (cur, versioned.name, versioned.version);
        }

        return null;
    }
}
