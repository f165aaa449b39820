namespace CacheChecker.Core.Models;

/// <summary>One row in the Storage tree — a folder, or one of the named stores above them.</summary>
/// <remarks>
/// <para>
/// A record, not a class — <see cref="Children"/> holds the rows below this one.
/// </para>
/// </remarks>
public sealed record StorageFolder(
    string Name,
    string? Path,
    StorageKind Kind,
    long Size,
    bool Readable,
    IReadOnlyList<StorageFolder> Children,
    bool IsCloud = false)
{
    /// <summary>
    /// Name of the row for the files that sit directly in a folder rather than in a subfolder.
    /// </summary>
    public const string LooseFilesName = "Files in this folder";

    /// <summary>
    /// Whether the window can offer <c>[+]</c> at all. False for a leaf and for a folder
    /// that came back unreadable.
    /// </summary>
    public bool CanOpen => Readable && Children.Count > 0;

    /// <summary>
    /// Builds a named store from children already measured: its size is their sum, and
    /// the children are sorted largest first.
    /// </summary>
    public static StorageFolder Group(string name, IReadOnlyList<StorageFolder> children, StorageKind kind = StorageKind.Group, bool isCloud = false) =>
        new(name, null, kind, children.Sum(c => c.Size), true,
            children.OrderByDescending(c => c.Size).ToList(), isCloud);
}
