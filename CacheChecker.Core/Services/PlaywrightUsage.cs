using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>
/// What the scanned projects say about Playwright: the installed browser folders with
/// the projects that declare each, and the projects whose declaration could not be
/// read or parsed.
/// </summary>
public sealed record PlaywrightUsage(
    IReadOnlyList<PlaywrightBrowser> Browsers,
    IReadOnlyList<PlaywrightProject> Unchecked);
