namespace CacheChecker.Core.Models;

/// <summary>One drive as Windows describes it: how big it is, and how much room is left.</summary>
/// <param name="Name">Volume label.</param>
/// <param name="Root">Drive root, e.g. <c>C:\</c>.</param>
/// <param name="Total">Bytes the drive holds in all.</param>
/// <param name="Free">Bytes free on the drive.</param>
public sealed record VolumeInfo(string Name, string Root, long Total, long Free)
{
    /// <summary>Space in use, clamped at zero.</summary>
    public long Used => Math.Max(0, Total - Free);
}
