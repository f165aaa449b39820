/*
 * Builds a fake Playwright install and its link files. It then checks that
 * PlaywrightBrowsers.Usage pairs each installed browser with the projects whose browsers.json
 * declares its revision, and that it reports projects whose file can't be read.
 */
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class PlaywrightBrowsersTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string R(string relative) => Path.Combine([_root, .. relative.Split('/')]);

    private void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(R(relative))!);
        File.WriteAllText(R(relative), text);
    }

    /// <summary>
    /// Project names are cut at backslashes, so on Linux only which project uses a browser is
    /// compared, not the name it shows.
    /// </summary>
    [Fact]
    public void UsageMatchesInstalledBrowsersToTheProjectsThatDeclareThem()
    {
        string[] paths = [R("pw/chromium_headless_shell-1155"), R("pw/firefox-1400"), R("pw/webkit-2000")];
        foreach (var path in paths)
            Directory.CreateDirectory(path);
        var used = R("proj/node_modules/playwright-core");
        var broken = R("broken/node_modules/playwright-core");
        // Link a ends in a newline that must not spoil the path. Link c is relative and d's
        // project has no browsers.json, and neither appears in Unchecked.
        Write("pw/.links/a", used + "\n");
        Write("pw/.links/b", broken);
        Write("pw/.links/c", "relative/node_modules/playwright-core");
        Write("pw/.links/d", R("undeclared/node_modules/playwright-core"));
        // Firefox is declared at 1300 with an override of 1400, and the installed firefox-1400
        // still counts as used, so override revisions match too.
        Write("proj/node_modules/playwright-core/browsers.json", """
            { "browsers": [
                { "name": "chromium-headless-shell", "revision": "1155" },
                { "name": "firefox", "revision": "1300", "revisionOverrides": { "mac12": "1400" } } ] }
            """);
        Write("broken/node_modules/playwright-core/browsers.json", """{ "browsers": 1 }""");
        Directory.CreateDirectory(R("undeclared/node_modules/playwright-core"));

        var usage = PlaywrightBrowsers.Usage(paths);

        var project = PlaywrightBrowsers.ProjectFor(used).Path;
        // Folder names become display names with their revision. WebKit, which no project
        // declares, lists no users. The project whose browsers field is a number lands in
        // Unchecked.
        Assert.Equal(
            [$"Chromium headless shell 1155: {project}", $"Firefox 1400: {project}", "WebKit 2000: "],
            usage.Browsers.Select(b => $"{b.Name} {b.Revision}: {string.Join(", ", b.UsedBy.Select(p => p.Path))}"));
        Assert.Equal([PlaywrightBrowsers.ProjectFor(broken)], usage.Unchecked);
    }
}
