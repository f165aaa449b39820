/*
 * Decides which folders of a volume get measured and how they are grouped. The groups are cloud
 * sync roots under the user profile, the profile's own subfolders, the profile's siblings and the
 * volume's top-level folders, with both Program Files folders grouped as Apps. For works from
 * plain paths, and ForSystemDrive feeds it the current machine's paths. The Windows folder stays
 * out of the roots, and StorageService.Measure walks it on its own.
 */
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

public sealed record StoragePlan(VolumeInfo Volume, IReadOnlyList<StorageRoot> Roots, string WindowsFolder)
{
    public const string HibernationFile = "hiberfil.sys";
    public static readonly string[] PageFiles = ["pagefile.sys", "swapfile.sys"];

    private static readonly string[] Skipped =
        ["$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent", "Config.Msi"];

    public static StoragePlan ForSystemDrive() =>
        For(StorageService.ReadVolume(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\"),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            SyncRoots.Current().Select(r => r.Path).ToList());

    public static StoragePlan For(VolumeInfo volume, string profile, string windows,
        IReadOnlyList<string> syncRoots)
    {
        string vol = volume.Root;
        var roots = new List<StorageRoot>();

        // Only sync roots strictly below the profile become cloud roots; one equal to the profile,
        // or outside it, is not treated as cloud.
        List<string> cloud = syncRoots.Where(s => Within(s, profile) && !Same(s, profile)).ToList();

        foreach (DirectoryInfo dir in Folders(profile))
        {
            // A profile folder that holds a cloud root, or lies inside one, is dropped so those
            // bytes are counted only under Cloud drives.
            if (cloud.Any(c => Within(dir.FullName, c) || Within(c, dir.FullName)))
                continue;
            roots.Add(new StorageRoot(dir.Name, [dir.FullName]));
        }

        if (cloud.Count > 0)
            roots.Add(new StorageRoot("Cloud drives", cloud, IsCloud: true));

        // The folder holding the profile; its other subfolders, such as other profiles, become
        // roots only when it lies on this volume.
        string? home = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profile));
        if (home is not null && Within(home, vol))
            foreach (DirectoryInfo other in Folders(home).Where(d => !Same(d.FullName, profile)))
                roots.Add(new StorageRoot(other.Name, [other.FullName]));

        var parked = new List<string>();
        foreach (DirectoryInfo dir in Folders(vol))
        {
            if (Skipped.Contains(dir.Name, StringComparer.OrdinalIgnoreCase)
                || Same(dir.FullName, windows))
                continue;

            // The profile's parent was already split into roots above, so walking it here would
            // count it twice.
            if (home is not null && Same(dir.FullName, home))
                continue;

            if (dir.Name.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
                || dir.Name.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                parked.Add(dir.FullName);
            else
                roots.Add(new StorageRoot(dir.Name, [dir.FullName]));
        }

        if (parked.Count > 0)
            roots.Add(new StorageRoot("Apps", parked));

        return new StoragePlan(volume, roots, windows);
    }

    // Folders directly inside a folder, reparse points skipped: a junction into a cloud
    // folder is that folder seen twice, or a whole archive counted twice.
    private static IEnumerable<DirectoryInfo> Folders(string path)
    {
        try
        {
            // AttributesToSkip = 0 keeps hidden and system folders, which the default options
            // skip.
            return new DirectoryInfo(path)
                .EnumerateDirectories("*", new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = true })
                .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    internal static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The separator is appended so C:\Users\meg is not within C:\Users\me. The second trim keeps a
    /// drive root right: C:\ stays C:\ after TrimEndingDirectorySeparator, becomes C: and gets its
    /// separator back.
    /// </summary>
    internal static bool Within(string path, string folder) =>
        Same(path, folder) || path.StartsWith(
            $"{Path.TrimEndingDirectorySeparator(folder).TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}",
            StringComparison.OrdinalIgnoreCase);
}
