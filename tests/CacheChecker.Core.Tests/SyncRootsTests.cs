/*
 * Tests SyncRoots.Parse on entries keyed by provider and account, each mapping a user SID to a
 * folder.
 */
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class SyncRootsTests
{
    [Fact]
    public void ParseKeepsThisUsersRootsAndMergesAccountsOfOneFolder()
    {
        const string me = "S-1-5-21-1";
        (string, IReadOnlyDictionary<string, string>) Entry(string key, string sid, string path) =>
            (key, new Dictionary<string, string> { [sid] = path });

        // The provider is the part before "!", so Personal and Business share one OneDrive root.
        // The other SID's Dropbox is dropped, and Box's blank path yields nothing.
        var roots = SyncRoots.Parse(
            [
                Entry("OneDrive!Personal", me, "/u/OneDrive"),
                Entry("OneDrive!Business", me, "/u/OneDrive"),
                Entry("OneDrive!Business2", me, "/u/OneDrive - Work"),
                Entry("Dropbox", "S-1-5-21-2", "/other/Dropbox"),
                Entry("Box", me, " "),
            ], me);

        Assert.Equal([new SyncRoot("OneDrive", "/u/OneDrive"), new SyncRoot("OneDrive", "/u/OneDrive - Work")], roots);
    }
}
