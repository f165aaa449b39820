namespace CacheChecker.Core.Models;

/// <summary>
/// Size/count for one cache folder.
/// </summary>
public sealed record ScanResult(long Bytes, long Files, bool AccessDenied)
{
    /// <summary>
    /// Shared zero result. Records are immutable, so one instance serves everywhere.
    /// </summary>
    public static readonly ScanResult Empty = new(0, 0, false);
}
