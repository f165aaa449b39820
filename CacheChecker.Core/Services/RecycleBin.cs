/*
 * Sends a file or folder to the Recycle Bin through the shell's delete operation with undo allowed
 * and no confirmation, progress or error UI. Send then checks the disk itself to report whether
 * the path is gone.
 */
using System.Runtime.InteropServices;

namespace CacheChecker.Core.Services;

internal static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string? pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>Moves the path to the Recycle Bin and reports whether it is gone.</summary>
    public static bool Send(string path)
    {
        // pFrom must end in a double null: the marshaled string adds one, and the appended '\0'
        // adds the other.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + '\0',
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT,
        };
        // A zero return is not enough on its own: an aborted operation, or a path that still
        // exists, reports false.
        return SHFileOperation(ref op) == 0
            && !op.fAnyOperationsAborted
            && !File.Exists(path) && !Directory.Exists(path);
    }
}
