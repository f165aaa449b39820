/*
 * Tests StoragePlan, which decides which folders of a volume to measure, and StorageBreakdown,
 * which turns measured sizes into chart slices.
 */
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string R(string relative) => Path.Combine([_root, .. relative.Split('/')]);

    [Fact]
    public void ForListsProfileFoldersCloudRootsOtherUsersAndParksProgramFilesAsApps()
    {
        foreach (var dir in new[] { "Users/me/AppData", "Users/me/Documents/Sync", "Users/me/Dropbox", "Users/other",
                     "Program Files", "Program Files (x86)", "Windows", "Data", "$Recycle.Bin" })
            Directory.CreateDirectory(R(dir));

        // The plan is given the profile, the Windows folder and the candidate sync roots. Windows
        // and $Recycle.Bin get no row and other users get one each. The two Program Files folders
        // share one Apps row.
        var plan = StoragePlan.For(new VolumeInfo("fake", _root, 100, 50), R("Users/me"), R("Windows"),
            [R("Users/me/Dropbox"), R("Users/me/Documents/Sync"), R("Users/me"), R("Elsewhere")]);

        // Documents holds a sync root, so its bytes show only under Cloud drives; the profile
        // itself and a root outside it are not cloud drives.
        Assert.Equal(
            [
                $"AppData: {R("Users/me/AppData")}",
                $"Cloud drives (cloud): {R("Users/me/Dropbox")} | {R("Users/me/Documents/Sync")}",
                $"other: {R("Users/other")}",
                $"Data: {R("Data")}",
                $"Apps: {R("Program Files")} | {R("Program Files (x86)")}",
            ],
            plan.Roots.Select(r => $"{r.Name}{(r.IsCloud ? " (cloud)" : "")}: {string.Join(" | ", r.Paths)}"));
    }

    [Theory]
    [InlineData(1000, 0, 500)]
    [InlineData(520, 30, 0)]
    public void BuildGivesEightFoldersATailWindowsPageFileAndClampedOther(long used, long pageFile, long other)
    {
        // Nine folders of 10..90 bytes, plus an empty readable one that is left out.
        List<StorageFolder> folders = [.. Enumerable.Range(0, 10)
            .Select(i => new StorageFolder($"f{i}", $"/f{i}", StorageKind.Folder, i * 10, true, []))];

        // f0 is the empty folder; the rest total 10 + 20 + … + 90 = 450. Other is the used bytes
        // left after 450, the 50 and the page file: 1000 − 450 − 50 = 500, and 520 − 450 − 50 − 30
        // = −10, which is clamped to 0. The eight largest come first, 90 down to 20, and the
        // 10-byte f1 falls into the tail.
        var slices = StorageBreakdown.Build(new StorageResult(new VolumeInfo("v", "/", used, 0), folders, 50, pageFile));

        Assert.Equal(
            [.. Enumerable.Repeat(SliceKind.Folder, 8), SliceKind.EverythingElse, SliceKind.Windows,
                .. pageFile > 0 ? [SliceKind.PageFile] : Array.Empty<SliceKind>(), SliceKind.Other],
            slices.Select(s => s.Kind));
        Assert.Equal(90, slices[0].Size);
        Assert.Equal(10, slices[8].Size);
        Assert.Equal(other, slices[^1].Size);
    }
}
