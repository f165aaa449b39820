namespace CacheChecker.Core.Models;

/// <summary>
/// Picks exactly what the treemap draws.
/// </summary>
public sealed record StorageSlice(string Name, SliceKind Kind, long Size, StorageFolder? Folder);

public enum SliceKind
{
    Folder,
    EverythingElse,
    Windows,
    PageFile,
    Other
}

public static class StorageBreakdown
{
    /// <summary>Up to eight named folders, then the long tail, then the
    /// system's own weight, then the page file if there is one, then whatever
    /// of the used space is left.</summary>
    public const int MaxFolderSlices = 8;

    public static List<StorageSlice> Build(StorageResult result)
    {
        // Unreadable folders are kept even at size zero so they still show; sorting largest first
        // makes the Take below keep the biggest eight.
        var folders = result.Folders
            .Where(f => f.Size > 0 || !f.Readable)
            .OrderByDescending(f => f.Size)
            .ToList();

        var slices = folders.Take(MaxFolderSlices)
            .Select(f => new StorageSlice(f.Name, SliceKind.Folder, f.Size, f))
            .ToList();

        // A tail slice appears only past eight folders; exactly eight gives none.
        if (folders.Count > MaxFolderSlices)
        {
            var rest = StorageFolder.Group("Everything else",
                folders.Skip(MaxFolderSlices).ToList(), StorageKind.EverythingElse, false);

            slices.Add(new StorageSlice(rest.Name, SliceKind.EverythingElse, rest.Size, rest));
        }

        // Always added, even when WindowsBytes is zero.
        slices.Add(new StorageSlice("Windows", SliceKind.Windows, result.WindowsBytes, null));

        if (result.PageFileBytes > 0)
        {
            slices.Add(new StorageSlice("Page file", SliceKind.PageFile, result.PageFileBytes, null));
        }

        var covered = slices.Sum(s => s.Size);
        // Clamped so an overcount never gives a negative slice: used 100 GB, covered 90 gives
        // Other 10 GB; covered 105 gives 0.
        slices.Add(new StorageSlice("Other", SliceKind.Other, Math.Max(0, result.Volume.Used - covered), null));

        return slices;
    }
}
