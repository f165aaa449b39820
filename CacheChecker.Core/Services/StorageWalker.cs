/*
 * Sizes a directory tree by listing each folder through CreateFile and
 * GetFileInformationByHandleEx into one unmanaged buffer, building StorageFolder trees sorted by
 * size. WalkFolder reads a folder's entries fully before recursing into its subfolders, so the
 * buffer Walk allocates can be reused at every depth. Seen file IDs sit in a locked set shared by
 * all Walk calls on one instance, so parallel walks count a hardlinked file once.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

// Walks a real subtree and keeps its folders.
public sealed class StorageWalker
{
    /// <summary>
    /// 256 KiB; each Walk and FileSizes call allocates its own, so concurrent calls never share
    /// one.
    /// </summary>
    private const int BufferSize = 1 << 18;

    // CreateFile + FileIdBothDirectoryInfo, where UTF-16 names and 64-bit lengths are
    // guaranteed.
    private const uint FileListDirectory = 0x0001;
    private const uint FlagBackupSemantics = 0x02000000;
    private const uint FlagOpenReparsePoint = 0x00200000;
    private const int FileIdBothDirectoryInfo = 10;
    private const int FileIdBothDirectoryRestartInfo = 11;

    public Action<long>? Progress { get; init; }

    /// <summary>
    /// Never cleared, so a second walk on the same instance counts no file already seen.
    /// </summary>
    private readonly HashSet<long> _seen = [];
    private readonly Lock _seenLock = new();

    public StorageFolder Walk(string path, string? name = null, bool isCloud = false,
        CancellationToken ct = default)
    {
        var buffer = Marshal.AllocHGlobal(BufferSize);
        try
        {
            return WalkFolder(path, name ?? Path.GetFileName(path.TrimEnd('\\')), isCloud, buffer, ct);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // Sizes of the named files found directly inside a folder, in one listing.
    public static Dictionary<string, long> FileSizes(string folder, IEnumerable<string> names)
    {
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // Prefilled with 0 so every requested name has an entry, even when the folder can't be
        // opened or the file is absent.
        var found = wanted.ToDictionary(n => n, _ => 0L, StringComparer.OrdinalIgnoreCase);
        var buffer = Marshal.AllocHGlobal(BufferSize);
        try
        {
            ReadEntries(folder, buffer, e =>
            {
                if (!e.IsDirectory && wanted.Contains(e.Name))
                    found[e.Name] = e.Allocation;
            });
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return found;
    }

    private StorageFolder WalkFolder(string path, string name, bool isCloud, nint buffer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var subfolders = new List<string>();
        long files = 0;

        bool readable = ReadEntries(path, buffer, e =>
        {
            if (e.IsDirectory)
            {
                // Reparse-point directories are left out, so a junction's target is not walked
                // through it.
                if (!e.IsReparsePoint)
                    subfolders.Add(Path.Combine(path, e.Name));
            }
            else if (Count(e.FileId))
                files += e.Allocation;
        });
        if (!readable)
            return new StorageFolder(name, path, StorageKind.Folder, 0, false, [], isCloud);

        var children = new List<StorageFolder>(subfolders.Count + 1);
        foreach (string sub in subfolders)
            children.Add(WalkFolder(sub, Path.GetFileName(sub), isCloud, buffer, ct));

        // Reported once per directory rather than per entry: entries run in the millions
        // and the Interlocked behind the callback would be paid on each one.
        Progress?.Invoke(files);
        // Loose files become a child only beside subfolders, so children add up to the folder's
        // size. For example, files of 30 beside children of 50 and 20 give children 50, 30, 20 and
        // size 100. A leaf folder takes its file total.
        if (files > 0 && children.Count > 0)
            children.Add(new StorageFolder(StorageFolder.LooseFilesName, null, StorageKind.LooseFiles, files, true, [], isCloud));

        long size = children.Count > 0 ? children.Sum(c => c.Size) : files;
        return new StorageFolder(name, path, StorageKind.Folder, size, true,
            children.OrderByDescending(c => c.Size).ToList(),
            isCloud);
    }

    // The same file can be seen under two folders (hardlinks), so it is counted once.
    private bool Count(long fileId)
    {
        using var _ = _seenLock.EnterScope();
        return _seen.Add(fileId);
    }

    private readonly record struct Entry(string Name, bool IsDirectory, bool IsReparsePoint, long Allocation, long FileId);

    /// <summary>
    /// Opens the directory itself without following a reparse point and passes each entry except .
    /// and .. to onEntry; returns false only when it can't be opened.
    /// </summary>
    private static bool ReadEntries(string path, nint buffer, Action<Entry> onEntry)
    {
        using SafeFileHandle handle = CreateFile(LongPath(path),
            FileListDirectory, FileShare.Read | FileShare.Write | FileShare.Delete,
            nint.Zero, FileMode.Open, FlagBackupSemantics | FlagOpenReparsePoint, nint.Zero);
        if (handle.IsInvalid)
            return false;

        // The first call uses the restart class so listing starts from the beginning; later calls
        // continue it until the call returns false.
        int infoClass = FileIdBothDirectoryRestartInfo;
        while (GetFileInformationByHandleEx(handle, infoClass, buffer, BufferSize))
        {
            infoClass = FileIdBothDirectoryInfo;
            int offset = 0;
            while (true)
            {
                nint entry = buffer + offset;
                // Each record begins with the offset to the next one, 0 on the last record in the
                // buffer.
                int next = Marshal.ReadInt32(entry, 0);
                var attributes = (FileAttributes)Marshal.ReadInt32(entry, 56);
                // The length at 0x3C is in bytes, halved to get UTF-16 characters.
                string name = Marshal.PtrToStringUni(entry + 0x68, Marshal.ReadInt32(entry, 0x3C) / 2)!;
                if (name != "." && name != "..")
                    onEntry(new Entry(
                        name,
                        attributes.HasFlag(FileAttributes.Directory),
                        attributes.HasFlag(FileAttributes.ReparsePoint),
                        Marshal.ReadInt64(entry, 0x30),
                        Marshal.ReadInt64(entry, 0x60)));
                if (next == 0)
                    break;
                offset += next;
            }
        }
        return true;
    }

    /// <summary>
    /// Paths already starting with \\ are passed as they are; others get the \\?\ prefix, which
    /// lifts the usual path length limit.
    /// </summary>
    private static string LongPath(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) ? path : @"\\?\" + Path.GetFullPath(path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share,
        nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass,
        nint buffer, int size);
}
