/*
 * Tests that SettingsStore round-trips values through a JSON file under a fresh temp folder, and
 * that it falls back to defaults.
 */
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
    public void LoadGivesDefaultsForAMissingOrMalformedFile(string? content)
    {
        var path = Path.Combine(_root, "settings.json");
        // A null case writes no file at all. Bad syntax and a literal null both still load as
        // Permanent with a 24-hour minimum.
        if (content is not null)
            File.WriteAllText(path, content);

        var settings = new SettingsStore(path).Load();

        Assert.Equal((DeleteMode.Permanent, 24), (settings.DeleteMode, settings.TempMinAgeHours));
    }

    [Fact]
    public void SaveCreatesTheFolderAndLoadReadsTheValuesBack()
    {
        var store = new SettingsStore(Path.Combine(_root, "CacheChecker", "settings.json"));

        // The CacheChecker subfolder doesn't exist yet, so Save has to create it.
        store.Save(new AppSettings { DeleteMode = DeleteMode.RecycleBin, TempMinAgeHours = 0 });
        var settings = store.Load();

        Assert.Equal((DeleteMode.RecycleBin, 0), (settings.DeleteMode, settings.TempMinAgeHours));
    }
}
