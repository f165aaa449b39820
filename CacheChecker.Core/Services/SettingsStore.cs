using System.Text.Json;
using System.Text.Json.Serialization;
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Services;

/// <summary>Persisted user preferences.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// A file without this property keeps the enum's default value.
    /// </summary>
    public DeleteMode DeleteMode { get; set; }

    /// <summary>Only Windows temp items older than this many hours are cleaned.</summary>
    public int TempMinAgeHours { get; set; } = 24;
}

/// <summary>
/// Reads and writes the settings as JSON. In the packaged app the file lives in the
/// package's <c>LocalState</c> folder.
/// </summary>
public sealed class SettingsStore(string path)
{
    public string Path { get; } = path;

    /// <summary>The package's <c>LocalState</c> when packaged, otherwise the roaming application data folder.</summary>
    public static string DefaultPath() =>
        PackageInfo.FamilyName is { } family
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", family, "LocalState", "settings.json")
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CacheChecker", "settings.json");

    /// <summary>
    /// The web defaults read property names case-insensitively and write them in camelCase. Enums
    /// are stored by name, not number.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public AppSettings Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a literal "null", all give the defaults.
            // Properties absent from the file keep their initializer values.
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Options) ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        // Unlike Load, Save lets I/O failures reach the caller.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(settings, Options));
    }
}
