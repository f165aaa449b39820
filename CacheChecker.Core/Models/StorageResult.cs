namespace CacheChecker.Core.Models;

/// <summary>A volume's space figures and the folders measured on it.</summary>
/// <param name="Volume">What the volume holds and how full it is.</param>
/// <param name="Folders">The top-level rows.</param>
/// <param name="WindowsBytes">Bytes counted for Windows itself.</param>
/// <param name="PageFileBytes">Bytes taken by the page file.</param>
public sealed record StorageResult(
    VolumeInfo Volume,
    IReadOnlyList<StorageFolder> Folders,
    long WindowsBytes,
    long PageFileBytes);
