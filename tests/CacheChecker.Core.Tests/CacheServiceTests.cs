/*
 * Tests CacheService on files written under a fresh temp folder. Scan and ScanEach sum bytes and
 * file counts, and Clean deletes matching files while keeping the folders it was given. Refused
 * paths and admin-only entries are left untouched, command entries run a process, and Split groups
 * paths by app. Files default to 48 hours old against a 24-hour minimum, so the age filter drops
 * only the files written one hour ago.
 */
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class CacheServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cachesvc").FullName;
    private readonly CacheService _service = new();
    private readonly AppSettings _settings = new() { TempMinAgeHours = 24 };

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Writes a file of <paramref name="size"/> bytes, last written <paramref name="hoursAgo"/> hours ago.</summary>
    private string Write(string relative, int size, int hoursAgo = 48)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo));
        return path;
    }

    [Fact]
    public void ScanCountsMatchingOldFilesInFoldersAndFilePaths()
    {
        var cache = Path.Combine(_root, "cache");
        Write("cache/a.dmp", 10);
        Write("cache/sub/b.DMP", 20);
        Write("cache/sub/new.dmp", 40, hoursAgo: 1);
        Write("cache/c.txt", 80);
        var file = Write("loose.dmp", 160);
        // A path the guard refuses, outside the profile, counts nothing.
        var refused = Path.Combine(_root, ".dropbox.cache");
        Write(".dropbox.cache/d.dmp", 320);
        var entry = new CacheEntry { FilePatterns = ["*.dmp"], AgeFilter = true };

        // ScanEach gives one result per path, in order. The folder counts a.dmp and b.DMP, 10 + 20
        // = 30 bytes in 2 files, so the pattern ignores case; new.dmp is too young and c.txt fails
        // the pattern. The loose file gives 160 and the refused folder gives Empty. With no
        // minimum age the total is 30 + 40 + 160 = 230 in 4 files. A bare entry counts 10 + 20 +
        // 40 + 80 = 150.
        Assert.Equal([new ScanResult(30, 2, false), new ScanResult(160, 1, false), ScanResult.Empty],
            _service.ScanEach(entry, [cache, file, refused], _settings, default));
        // No minimum age: the new file counts too.
        Assert.Equal(new ScanResult(230, 4, false),
            _service.Scan(entry, [cache, file, refused], new AppSettings { TempMinAgeHours = 0 }, default));
        // Without patterns every file counts, and the age filter applies only where the entry asks.
        Assert.Equal(new ScanResult(150, 4, false), _service.Scan(new CacheEntry(), [cache], _settings, default));
        // A token that is already cancelled throws rather than returning a partial result.
        Assert.Throws<OperationCanceledException>(() => _service.Scan(entry, [cache], _settings, new CancellationToken(true)));
    }

    [Fact]
    public void CleanEmptiesTheFolderInPlaceByPatternAndAge()
    {
        var cache = Path.Combine(_root, "cache");
        Write("cache/a.tmp", 1);
        Write("cache/gone/b.tmp", 1);
        Write("cache/kept/new.tmp", 1, hoursAgo: 1);
        var other = Write("cache/keep.log", 1);
        var file = Write("loose.tmp", 1);
        var entry = new CacheEntry { FilePatterns = ["*.tmp"], AgeFilter = true };

        var result = _service.Clean(entry, [cache, file], _settings, false, default);

        // a.tmp, b.tmp, the folder "gone" left empty, and the file path.
        Assert.Equal((4, 0), (result.Deleted, result.Skipped));
        Assert.Empty(result.Errors);
        // The folder itself survives; only what it holds is removed.
        Assert.True(Directory.Exists(cache));
        Assert.False(Directory.Exists(Path.Combine(cache, "gone")));
        // The young file keeps both itself and its folder "kept" in place.
        Assert.True(File.Exists(Path.Combine(cache, "kept", "new.tmp")));
        Assert.True(File.Exists(other));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void CleanReportsAGuardRefusalAndTouchesNothingThere()
    {
        var kept = Write(".dropbox.cache/x.tmp", 1);

        // The fourth argument is true here, yet the guard still refuses, and the single error
        // names Dropbox.
        var result = _service.Clean(new CacheEntry(), [Path.GetDirectoryName(kept)!], _settings, true, default);

        Assert.Equal(0, result.Deleted);
        Assert.Contains("Dropbox", Assert.Single(result.Errors));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void CleanRefusesAnAdminEntryWithoutElevation()
    {
        var kept = Write("cache/a.tmp", 1);

        // With RequiresAdmin set and the fourth argument false, the clean yields one error and
        // deletes nothing.
        var result = _service.Clean(new CacheEntry { RequiresAdmin = true }, [Path.GetDirectoryName(kept)!], _settings, false, default);

        Assert.Single(result.Errors);
        Assert.True(File.Exists(kept));
    }

    [Theory]
    [InlineData("-c \"exit 0\"", null)]
    [InlineData("-c \"echo broken; exit 3\"", "broken")]
    public void CleanRunsACommandEntryAndReportsAFailure(string args, string? error)
    {
        // These cases need /bin/sh. A nonzero exit becomes one error that contains the command's
        // output.
        var entry = new CacheEntry { Name = "tool", Strategy = CleanStrategy.Command, Command = "/bin/sh", CommandArgs = args };

        Assert.True(_service.IsAvailable(entry));
        var result = _service.Clean(entry, [], _settings, false, default);

        if (error is null)
            Assert.Empty(result.Errors);
        else
            Assert.Contains(error, Assert.Single(result.Errors));
    }

    [Theory]
    [InlineData(CleanStrategy.Command, "/no/such/tool", false)]
    [InlineData(CleanStrategy.DeleteContents, null, true)]
    public void IsAvailableNeedsTheCommandsTool(CleanStrategy strategy, string? command, bool expected) =>
        Assert.Equal(expected, _service.IsAvailable(new CacheEntry { Strategy = strategy, Command = command }));

    [Fact]
    public void SplitGroupsByFirstMatchingSuffixElseByParentFolder()
    {
        string P(params string[] parts) => Path.Combine([_root, .. parts]);
        CacheSplit code = new() { Name = "VS Code", Match = [Path.Combine("code", "cache"), Path.Combine("Code", "GPUCache")] };

        // Match suffixes compare ignoring case, since code/cache claims Code/Cache. Unmatched
        // paths group under their parent folder's name, and each group keeps the input order of
        // its paths.
        var parts = CacheService.Split(
            [P("Slack", "Cache"), P("Code", "Cache"), P("Slack", "GPUCache"), P("Code", "GPUCache")], [code]);

        Assert.Equal(["Slack", "VS Code"], parts.Select(p => p.App));
        Assert.Equal([P("Slack", "Cache"), P("Slack", "GPUCache")], parts[0].Paths);
        Assert.Equal([P("Code", "Cache"), P("Code", "GPUCache")], parts[1].Paths);
    }
}
