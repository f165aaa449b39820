/*
 * Result of one clean: deleted and skipped counts plus error messages.
 */
namespace CacheChecker.Core.Models;

public sealed record CleanResult(long Deleted, long Skipped, IReadOnlyList<string> Errors)
{
    public static CleanResult Failed(string error) => new(0, 0, [error]);
}
