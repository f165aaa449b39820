/*
 * Memory and commit figures taken together at one moment.
 */
namespace CacheChecker.Core.Models;

public sealed record MemorySnapshot(long Total, long Available, long Cached, long CommitUsed, long CommitLimit)
{
    /// <summary>
    /// Total 16 with Available 6 gives InUse 10.
    /// </summary>
    public long InUse => Total - Available;
}
