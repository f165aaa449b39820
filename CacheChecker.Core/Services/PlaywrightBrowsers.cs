using System.Text.Json;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>
/// The browsers the projects on disk actually declare. Each note in the <c>.links</c>
/// folder beside the browser folders holds the path of a Playwright package; that
/// package's <c>browsers.json</c> names the browser folders it declares.
/// </summary>
public static class PlaywrightBrowsers
{
    /// <summary>
    /// Stripped from a note's path so the project is named after the folder that holds the package,
    /// not after playwright-core itself.
    /// </summary>
    private const string CoreSuffix = @"\node_modules\playwright-core";

    /// <summary>Browser folder base name → display name; the version is the suffix.</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chromium"] = "Chromium",
        ["chromium_headless_shell"] = "Chromium headless shell",
        ["chromium_tip_of_tree"] = "Chromium tip-of-tree",
        ["chromium_tip_of_tree_headless_shell"] = "Chromium tip-of-tree headless shell",
        ["firefox"] = "Firefox",
        ["firefox_beta"] = "Firefox Beta",
        ["webkit"] = "WebKit",
        ["ffmpeg"] = "FFmpeg (video recording)",
        ["winldd"] = "Windows dependency checker",
        ["android"] = "Android support",
    };

    /// <summary>Which projects need which paths installed, and which have no usable declaration.</summary>
    public static PlaywrightUsage Usage(IReadOnlyList<string> paths)
    {
        var needs = new Dictionary<string, List<PlaywrightProject>>(StringComparer.OrdinalIgnoreCase);
        var unchecked_ = new List<PlaywrightProject>();

        // The .links folder sits beside the browser folders, so each distinct parent is scanned
        // once. The fixed order keeps the Unchecked list stable between runs.
        foreach (var container in paths.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            foreach (var link in Files(Path.Combine(container!, ".links")))
            {
                // A note that is unreadable, or that is not a fully qualified path, is skipped
                // rather than reported as unchecked.
                if (Read(link)?.Trim() is not { } core || !Path.IsPathFullyQualified(core))
                    continue;

                var project = ProjectFor(core);
                var declaration = Path.Combine(core, "browsers.json");
                // A missing browsers.json is skipped silently. Only a declaration that cannot be
                // read or parsed lands in Unchecked.
                if (!File.Exists(declaration))
                    continue;
                if (Read(declaration) is not { } json || Folders(json) is not { } wanted)
                {
                    unchecked_.Add(project);
                    continue;
                }
                foreach (var folder in wanted)
                {
                    // Declared folders resolve against the note's own container, so they match the
                    // installed paths passed in (compared case-insensitively).
                    var path = Path.Combine(container, folder);
                    if (!needs.TryGetValue(path, out var users))
                        needs[path] = users = [];
                    if (!users.Contains(project))
                        users.Add(project);
                }
            }

        return new PlaywrightUsage(
            paths.Order(StringComparer.OrdinalIgnoreCase).Select(path =>
            {
                var name = Path.GetFileName(path);
                // The split is at the last hyphen: "chromium_headless_shell-1155" gives family
                // "chromium_headless_shell" and revision "1155". With no hyphen, the whole name is
                // the family and the revision is empty. An unknown family shows its raw base name.
                var cut = name.LastIndexOf('-');
                var family = cut < 0 ? name : name[..cut];
                var revision = cut < 0 ? "" : name[(cut + 1)..];
                var users = needs.TryGetValue(path, out var list)
                    ? list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList() : [];
                return new PlaywrightBrowser(path,
                    Names.GetValueOrDefault(family, family), revision, users);
            }).ToList(),
            unchecked_);
    }

    /// <summary>
    /// The browser folders a <c>browsers.json</c> declares. <c>null</c> is
    /// unparseable; an empty list is a declaration that names nothing.
    /// </summary>
    internal static List<string>? Folders(string browsersJson)
    {
        // GetProperty throws KeyNotFoundException for a missing key and InvalidOperationException
        // for the wrong JSON kind. Either makes the whole declaration unparseable.
        try
        {
            using var document = JsonDocument.Parse(browsersJson);
            List<string> names = [];
            foreach (var browser in document.RootElement.GetProperty("browsers").EnumerateArray())
            {
                // Declared names use hyphens where folder names use underscores. For example,
                // "chromium-headless-shell" at revision "1155" becomes folder
                // "chromium_headless_shell-1155".
                var name = browser.GetProperty("name").GetString()!.Replace('-', '_');
                names.Add(name + "-" + browser.GetProperty("revision").GetString());
                // Each override value is another revision of the same browser, and it is declared
                // as its own folder.
                if (browser.TryGetProperty("revisionOverrides", out var overrides)
                    && overrides.ValueKind == JsonValueKind.Object)
                    names.AddRange(overrides.EnumerateObject().Select(o => name + "-" + o.Value.GetString()));
            }
            return names;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The module a links note points to, as the user reads it wherever it actually
    /// is — a project's own <c>node_modules</c>, or a global or npx install anywhere
    /// else on disk.
    /// </summary>
    public static PlaywrightProject ProjectFor(string core)
    {
        var normal = core.TrimEnd('\\', '/').Replace('/', '\\');
        if (normal.EndsWith(CoreSuffix, StringComparison.OrdinalIgnoreCase))
            normal = normal[..^CoreSuffix.Length];
        // Nested projects exist, and the deepest node_modules in the path is the
        // module that actually holds playwright-core.
        var cut = normal.LastIndexOf(@"\node_modules\", StringComparison.OrdinalIgnoreCase);
        // 14 is the length of "\node_modules\". For example, "...\node_modules\@playwright\test"
        // gives "@playwright/test". A path with no node_modules gives its last folder name.
        return new PlaywrightProject(cut < 0 ? Path.GetFileName(normal) : normal[(cut + 14)..].Replace('\\', '/'), normal);
    }

    /// <summary>
    /// Unreadable or missing folders yield no notes instead of failing the whole scan.
    /// </summary>
    private static IEnumerable<string> Files(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).Order(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string? Read(string file)
    {
        try { return File.ReadAllText(file); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
