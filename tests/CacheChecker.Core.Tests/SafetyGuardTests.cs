using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

/// <summary>
/// The protected folders come from <see cref="Environment.GetFolderPath(Environment.SpecialFolder)"/>;
/// the profile, its AppData, .ssh and .claude exist on every OS, so the paths are built from them.
/// </summary>
public sealed class SafetyGuardTests
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // "~" is the profile, "tmp" the temp folder and "root" the drive root of the profile.
    private static string P(string path) => Path.Combine([.. path.Split('/').Select(s => s switch
    {
        "~" => Home,
        "tmp" => Path.GetTempPath(),
        "root" => Path.GetPathRoot(Home)!,
        _ => s,
    })]);

    [Theory]
    [InlineData("root/cc", "path is too close to the drive root")]
    [InlineData("~/AppData", "protected system or user folder")]
    [InlineData("~/AppData/cc", "")]
    [InlineData("~/.ssh/keys", "inside protected folder")]
    [InlineData("~/.claude/downloads/x", "")]
    [InlineData("tmp/cc/.dropbox.cache/x", "Dropbox manages its own cache")]
    [InlineData("tmp/cc/disk.vhdx", "virtual disk images are never deleted")]
    public void IsAllowedRefusesProtectedPathsWithAReason(string path, string expected)
    {
        var allowed = SafetyGuard.IsAllowed(P(path), out var reason);

        Assert.Equal(expected.Length == 0, allowed);
        Assert.StartsWith(expected, reason);
    }

    [Theory]
    [InlineData("~/.ssh/keys", "~", true)]
    [InlineData("~/AppData", "~", false)]
    [InlineData("tmp/cc/disk.vhdx", "~", false)]
    [InlineData("root/cc", "root", true)]
    public void IsAllowedToMeasureOpensRefusedPathsOnlyInsideAMeasureRoot(string path, string root, bool expected) =>
        Assert.Equal(expected, SafetyGuard.IsAllowedToMeasure(P(path), [P(root)]));
}
