namespace CacheChecker.Core.Models;

/// <summary>
/// A browser install in the Playwright cache tree, with the projects resolving
/// it.
/// </summary>
public sealed record PlaywrightBrowser(
    string Path,
    string Name,
    string Revision,
    IReadOnlyList<PlaywrightProject> UsedBy);
