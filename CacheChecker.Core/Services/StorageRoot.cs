/*
 * A named entry to measure, made of one or more folder paths.
 */
namespace CacheChecker.Core.Services;

public sealed record StorageRoot(string Name, IReadOnlyList<string> Paths, bool IsCloud = false);
