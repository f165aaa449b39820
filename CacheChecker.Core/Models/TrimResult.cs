namespace CacheChecker.Core.Models;

/// <summary>How a trim went — what was cut, and what was left alone.</summary>
/// <param name="Trimmed">Processes whose working set was actually cut.</param>
/// <param name="Skipped">Processes that could not be trimmed.</param>
public sealed record TrimResult(int Trimmed, int Skipped);
