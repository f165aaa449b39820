/*
 * Tests PathResolver with a fixed variable lookup and an injected list of sync roots, against real
 * folders under a fresh temp root. Each result list is sorted ordinally, so the assertions don't
 * depend on enumeration order.
 */
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class PathResolverTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string R(string relative) => Path.Combine([_root, .. relative.Split('/')]);

    private string Dir(string relative) => Directory.CreateDirectory(R(relative)).FullName;

    /// <summary>
    /// ROOT and CUSTOM map to absolute folders, REL maps to a relative name, and any other name is
    /// unset.
    /// </summary>
    private List<string> Resolve(CacheEntry entry, params SyncRoot[] roots) =>
        [.. new PathResolver(name => name switch
            {
                "ROOT" => _root,
                "CUSTOM" => R("custom"),
                "REL" => "relative",
                _ => null,
            }, () => roots)
            .Resolve(entry).Order(StringComparer.Ordinal)];

    private static string T(params string[] parts) => Path.Combine(parts);

    [Fact]
    public void ResolveExpandsBracesVariablesAndWildcardsAndAppliesExclusions()
    {
        Dir("x/app1");
        Dir("x/app2");
        File.WriteAllText(R("x/app3.txt"), "");

        var found = Resolve(new CacheEntry
        {
            Paths = [T("%ROOT%", "{x,%UNSET%}", "app*"), T("%ROOT%", "*", "app1"), T("%UNSET%", "x")],
            ExcludePatterns = ["*2"],
        });

        // The unset alternative and template drop out, app2 is excluded, the file matches in the
        // final segment, and app1, claimed twice, is listed once.
        Assert.Equal([R("x/app1"), R("x/app3.txt")], found);
    }

    [Theory]
    [InlineData("CUSTOM", true)]
    [InlineData("REL", false)]
    [InlineData("UNSET", false)]
    public void ResolveRootsTemplatesAtAFullyQualifiedOverride(string variable, bool overridden)
    {
        Dir("custom/tx-1");
        Dir("custom/other");

        // Only a fully qualified override counts. CUSTOM yields the override folder for the first
        // template and tx-1 inside it for the second. REL and UNSET find nothing.
        var found = Resolve(new CacheEntry
        {
            Paths = [T("%UNSET%", "cache"), T("%UNSET%", "tx-*")],
            OverrideEnvVar = variable,
        });

        Assert.Equal(overridden ? [R("custom"), R("custom/tx-1")] : [], found);
    }

    [Theory]
    [InlineData("*", true, true, "Tool2024.9")]
    [InlineData("*/cache", false, true, "Plain/cache", "Tool2024.10/cache")]
    public void ResolveNarrowsVersions(string tail, bool keepNewest, bool newestOnly, params string[] expected)
    {
        foreach (var name in new[] { "Tool2024.9", "Tool2024.10", "Plain" })
            Dir(name + "/cache");

        // Tool2024.10 ranks above Tool2024.9, so versions compare by number, not as text. With
        // KeepNewest the newest is held back and only Tool2024.9 is listed. With NewestOnly alone,
        // Tool2024.10/cache is kept alongside the unversioned Plain/cache.
        var found = Resolve(new CacheEntry
        {
            Paths = [T([_root, .. tail.Split('/')])],
            KeepNewest = keepNewest,
            NewestOnly = newestOnly,
        });

        Assert.Equal(expected.Select(R), found);
    }

    [Theory]
    [InlineData("dropbox", "db/cache")]
    [InlineData("other", "nc/cache")]
    public void ResolveExpandsSyncRootTemplatesFromTheInjectedRoots(string provider, string expected)
    {
        foreach (var dir in new[] { "db/cache", "od/cache", "nc/cache" })
            Dir(dir);

        // Provider names match ignoring case, so dropbox reaches db. The name other takes roots
        // that are neither Dropbox nor OneDrive, and the star in the Wild root's path is not
        // expanded, so od/cache is never reached.
        var found = Resolve(new CacheEntry { Paths = [$"%SyncRoot:{provider}%{Path.DirectorySeparatorChar}cache"] },
            new SyncRoot("Dropbox", R("db")), new SyncRoot("OneDrive", R("od")),
            new SyncRoot("Nextcloud", R("nc")), new SyncRoot("Wild", R("o*")));

        Assert.Equal([R(expected)], found);
    }
}
