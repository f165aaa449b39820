using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Load_gives_defaults_for_a_missing_or_malformed_file(string? content)
    {
        var path = Path.Combine(_root, "settings.json");
        if (content is not null)
            File.WriteAllText(path, content);

        var settings = new SettingsStore(path).Load();

        Assert.Equal((DeleteMode.Permanent, 24), (settings.DeleteMode, settings.TempMinAgeHours));
    }

    [Fact]
    public void Save_creates_the_folder_and_Load_reads_the_values_back()
    {
        var store = new SettingsStore(Path.Combine(_root, "CacheChecker", "settings.json"));

        store.Save(new AppSettings { DeleteMode = DeleteMode.RecycleBin, TempMinAgeHours = 0 });
        var settings = store.Load();

        Assert.Equal((DeleteMode.RecycleBin, 0), (settings.DeleteMode, settings.TempMinAgeHours));
    }
}
