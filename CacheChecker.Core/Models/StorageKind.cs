namespace CacheChecker.Core.Models;

/// <summary>What a row in the storage view stands for.</summary>
public enum StorageKind
{
    Folder,
    LooseFiles,
    Group,
    /// <summary>
    /// Marks the tail grouped past the first eight folders.
    /// </summary>
    EverythingElse
}
