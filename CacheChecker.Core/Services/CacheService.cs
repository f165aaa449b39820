using System.IO.Enumeration;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>One named part of an itemized cache and the folders that belong to it.</summary>
public sealed record CacheSplitPart(string App, IReadOnlyList<string> Paths);

/// <summary>
/// Finds, measures and cleans the catalog's caches. Every deletion goes through
/// <see cref="SafetyGuard.IsAllowed"/> first.
/// </summary>
public sealed class CacheService
{
    private readonly PathResolver _resolver = new();

    /// <summary>
    /// Caches inside protected folders (a cloud drive, Docker's folder) may still be measured
    /// when they lie under the user's profile.
    /// </summary>
    private static readonly string[] MeasureRoots = [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];

    /// <summary>False when the tool a Command or PowerShell entry cleans with is not installed.</summary>
    public bool IsAvailable(CacheEntry entry) => entry.Strategy switch
    {
        CleanStrategy.Command => FindTool(entry.Command!) is not null,
        CleanStrategy.PowerShell => File.Exists(CommandRunner.PowerShellPath),
        _ => true,
    };

    /// <summary>The paths the entry claims on this machine.</summary>
    public IReadOnlyList<string> Resolve(CacheEntry entry) => _resolver.Resolve(entry);

    /// <summary>Bytes and files of all the paths together.</summary>
    public ScanResult Scan(CacheEntry entry, IReadOnlyList<string> paths, AppSettings settings, CancellationToken ct)
    {
        var each = ScanEach(entry, paths, settings, ct);
        return new ScanResult(each.Sum(s => s.Bytes), each.Sum(s => s.Files), each.Any(s => s.AccessDenied));
    }

    /// <summary>One result per path, in the order given.</summary>
    public IReadOnlyList<ScanResult> ScanEach(CacheEntry entry, IReadOnlyList<string> paths, AppSettings settings, CancellationToken ct) =>
        [.. paths.Select(p => Measure(entry, p, settings, ct))];

    private static ScanResult Measure(CacheEntry entry, string path, AppSettings settings, CancellationToken ct)
    {
        if (!SafetyGuard.IsAllowedToMeasure(path, MeasureRoots))
            return ScanResult.Empty;
        if (File.Exists(path))
        {
            var file = new FileInfo(path);
            return Chosen(entry, file, settings) ? new ScanResult(file.Length, 1, false) : ScanResult.Empty;
        }

        long bytes = 0, files = 0;
        bool denied = false;
        Walk(new DirectoryInfo(path), item =>
        {
            if (item is FileInfo f && Chosen(entry, f, settings))
            {
                bytes += f.Length;
                files++;
            }
        }, () => denied = true, ct);
        // Space allocated on disk, so cloud files that are not downloaded count nothing.
        if (entry.SizeOnDisk)
            bytes = new StorageWalker().Walk(path, ct: ct).Size;
        return new ScanResult(bytes, files, denied);
    }

    /// <summary>
    /// Empties the entry's paths, or runs its vendor command. Services it names are stopped first
    /// and started again afterwards, whatever happened.
    /// </summary>
    public CleanResult Clean(CacheEntry entry, IReadOnlyList<string> paths, AppSettings settings, bool elevated, CancellationToken ct)
    {
        if (entry.RequiresAdmin && !elevated)
            return CleanResult.Failed($"{entry.Name} needs administrator rights.");

        var errors = new List<string>();
        long deleted = 0, skipped = 0;
        bool recycle = settings.DeleteMode == DeleteMode.RecycleBin;

        // Removes a file, or a folder once it is empty; what is in use or denied is skipped.
        void Remove(FileSystemInfo item)
        {
            try
            {
                if (item is DirectoryInfo folder && folder.EnumerateFileSystemInfos().Any())
                    return;
                if (recycle)
                {
                    if (!RecycleBin.Send(item.FullName))
                    {
                        skipped++;
                        return;
                    }
                }
                else
                    item.Delete();
                deleted++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        var stopped = ServiceControl.StopRunning(entry.StopServices, errors);
        try
        {
            if (entry.Strategy is CleanStrategy.Command or CleanStrategy.PowerShell)
            {
                var (code, output) = entry.Strategy == CleanStrategy.Command
                    ? CommandRunner.Run(FindTool(entry.Command!)!, entry.CommandArgs ?? "", ct)
                    : CommandRunner.Run(CommandRunner.PowerShellPath, "-NoProfile -NonInteractive -Command " + entry.CommandArgs, ct);
                if (code != 0)
                    errors.Add($"{entry.Name} failed (exit code {code}): {output}");
            }
            else if (entry.Strategy == CleanStrategy.DeleteContents)
            {
                foreach (var path in paths)
                {
                    if (!SafetyGuard.IsAllowed(path, out var reason))
                    {
                        errors.Add($"{path}: {reason}");
                        continue;
                    }
                    if (File.Exists(path))
                    {
                        var file = new FileInfo(path);
                        if (Chosen(entry, file, settings))
                            Remove(file);
                        continue;
                    }
                    // The folder itself stays; only what is inside goes.
                    Walk(new DirectoryInfo(path), item =>
                    {
                        if (item is DirectoryInfo || Chosen(entry, (FileInfo)item, settings))
                            Remove(item);
                    }, () => skipped++, ct);
                }
            }
        }
        finally
        {
            ServiceControl.Start(stopped, errors);
        }
        return new CleanResult(deleted, skipped, errors);
    }

    /// <summary>
    /// Groups paths by the first split whose suffix one ends with, else by the parent folder's
    /// name, in first-seen order.
    /// </summary>
    public static List<CacheSplitPart> Split(IReadOnlyList<string> paths, IReadOnlyList<CacheSplit> splits) =>
        [.. paths
            .GroupBy(p => splits.FirstOrDefault(s => s.Match.Any(m => p.EndsWith(m, StringComparison.OrdinalIgnoreCase)))?.Name
                ?? Path.GetFileName(Path.GetDirectoryName(p))!)
            .Select(g => new CacheSplitPart(g.Key, [.. g]))];

    /// <summary>
    /// A file counts when it matches a pattern (none: every file) and, for age-filtered entries,
    /// was last written longer ago than the minimum age.
    /// </summary>
    private static bool Chosen(CacheEntry entry, FileInfo file, AppSettings settings) =>
        (entry.FilePatterns.Count == 0 || entry.FilePatterns.Any(p => FileSystemName.MatchesSimpleExpression(p, file.Name)))
        && (!entry.AgeFilter || settings.TempMinAgeHours <= 0
            || file.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-settings.TempMinAgeHours));

    /// <summary>
    /// Visits everything under <paramref name="folder"/>, each subfolder after its contents.
    /// Linked folders are not entered, so nothing outside the tree is reached. A folder that
    /// can't be listed calls <paramref name="denied"/> and is passed over.
    /// </summary>
    private static void Walk(DirectoryInfo folder, Action<FileSystemInfo> visit, Action denied, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        FileSystemInfo[] items;
        try
        {
            items = folder.GetFileSystemInfos();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            denied();
            return;
        }
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item is DirectoryInfo sub)
            {
                if (sub.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                Walk(sub, visit, denied, ct);
            }
            visit(item);
        }
    }

    /// <summary>A bare name is looked up on PATH; a path must exist as given.</summary>
    private static string? FindTool(string command) =>
        Path.GetFileName(command) == command
            ? CommandRunner.FindOnPath(command)
            : File.Exists(command) ? command : null;
}
