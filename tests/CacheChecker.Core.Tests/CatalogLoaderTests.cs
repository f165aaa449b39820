using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public class CatalogLoaderTests
{
    [Fact]
    public void BuiltInCatalogHoldsWhatTheCachesPageNeeds()
    {
        var catalog = CatalogLoader.LoadBuiltIn();

        // The app's palette spells these eight, in this order.
        Assert.Equal(["Windows", "Windows (system)", "Browsers", "Apps", "Cloud drives", "GPU & game shader caches",
            "Developer tools", "Developer tools – large re-downloads"], catalog.Groups);
        // Every entry's group is listed, and every group has an entry.
        Assert.Equal(catalog.Groups.Order(), catalog.Entries.Select(e => e.Group).Distinct().Order());
        Assert.Equal(catalog.Entries.Count, catalog.Entries.Select(e => e.Id).Distinct().Count());
        Assert.All(catalog.Entries, e => Assert.NotEmpty(e.Name));
        // Enums are read by name.
        Assert.Contains(catalog.Entries, e => e.Strategy == CleanStrategy.PowerShell);
        Assert.Contains(catalog.Entries, e => e.Itemize == ItemizeKind.Playwright);
    }
}
