/*
 * Tests StorageLabels, which names cache folders under a profile and notes the folders that hold
 * them.
 */
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public class StorageLabelsTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "labels");
    private static readonly string Profile = Path.Combine(Root, "Users", "me");
    private static readonly string Npm = Path.Combine(Profile, "AppData", "npm-cache");

    /// <summary>
    /// Npm is listed twice as npm, once upper-cased with a trailing separator. Matching must
    /// therefore fold both differences and drop the repeated label.
    /// </summary>
    private static readonly StorageLabels Labels = new(Profile,
    [
        (Npm, "npm"),
        (Npm.ToUpperInvariant() + Path.DirectorySeparatorChar, "npm"),
        (Npm, "Node"),
        (Path.Combine(Profile, "AppData", "pip", "cache"), "pip"),
    ]);

    [Fact]
    public void CacheForNamesTheFolderIgnoringCaseAndTrailingSeparator()
    {
        Assert.Equal("npm, Node", Labels.CacheFor(Npm.ToLowerInvariant() + Path.DirectorySeparatorChar));
        Assert.Null(Labels.CacheFor(Path.Combine(Profile, "AppData")));
        Assert.Null(Labels.CacheFor(null));
    }

    [Fact]
    public void NoteForNotesAFolderAboveCaches()
    {
        // The labels of every cache below the folder are listed in order, each once.
        Assert.Equal("Holds caches: npm, Node, pip", Labels.NoteFor(Path.Combine(Profile, "AppData")));
        Assert.Equal("Holds caches: pip", Labels.NoteFor(Path.Combine(Profile, "AppData", "pip")));
        Assert.Null(Labels.NoteFor(Npm));
    }

    [Fact]
    public void NoteForLeavesTheProfileAndAboveAlone()
    {
        // Folders at or above the profile get no note, even though caches lie below them.
        Assert.Null(Labels.NoteFor(Profile));
        Assert.Null(Labels.NoteFor(Path.Combine(Root, "Users")));
        Assert.Null(Labels.NoteFor(null));
    }
}
