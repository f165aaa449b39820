/*
 * Measures a storage plan by walking all its roots and the Windows folder in parallel with one
 * shared walker. It then adds the hibernation and page files read from the volume root. ReadVolume
 * supplies the volume's name, total and free space.
 */
using System.Runtime.InteropServices;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

public static class StorageService
{
    public static StorageResult Measure(StoragePlan plan, Action<long>? progress = null,
        CancellationToken ct = default)
    {
        long soFar = 0;
        // Walks run concurrently, so each directory's bytes are added atomically and the callback
        // gets the running total.
        var walker = new StorageWalker { Progress = b => progress?.Invoke(Interlocked.Add(ref soFar, b)) };

        // Walk each top-level folder in parallel, Windows included.
        long windows = 0;
        var folders = new StorageFolder[plan.Roots.Count];

        var tasks = new List<Action>
        {
            () => windows = walker.Walk(plan.WindowsFolder, "Windows", false, ct).Size
        };
        for (int i = 0; i < plan.Roots.Count; i++)
        {
            // Copied so each task writes its own slot, keeping results in plan order.
            int index = i;
            StorageRoot root = plan.Roots[i];
            tasks.Add(() =>
            {
                IReadOnlyList<StorageFolder> walked = root.Paths
                    .Select(p => walker.Walk(p, root.Paths.Count == 1 ? root.Name : null, root.IsCloud, ct))
                    .ToList();
                folders[index] = walked.Count == 1 ? walked[0]
                    : StorageFolder.Group(root.Name, walked, StorageKind.Group, root.IsCloud);
            });
        }
        Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            [.. tasks]);
        ct.ThrowIfCancellationRequested();

        string vol = plan.Volume.Root;
        Dictionary<string, long> rootFiles = StorageWalker.FileSizes(vol,
        [
            StoragePlan.HibernationFile, .. StoragePlan.PageFiles
        ]);

        // FileSizes returns every requested name, with 0 for any absent; the hibernation file is
        // counted with Windows.
        return new StorageResult(plan.Volume, folders,
            windows + rootFiles[StoragePlan.HibernationFile],
            StoragePlan.PageFiles.Sum(f => rootFiles[f]));
    }

    public static VolumeInfo ReadVolume(string root)
    {
        GetDiskFreeSpaceEx(root, out _, out long total, out long free);
        string label;
        // An unreadable label falls back to empty, giving a name like Local Disk (C:) for root
        // C:\.
        try { label = new DriveInfo(root).VolumeLabel; } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { label = ""; }

        string path = root.TrimEnd('\\');
        return new VolumeInfo(label.Length > 0 ? $"{label} ({path})" : $"Local Disk ({path})", root, total, free);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out long freeToCaller, out long total, out long free);
}
