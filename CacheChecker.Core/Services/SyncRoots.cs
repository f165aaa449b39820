using Microsoft.Win32;
using System.Security.Principal;

namespace CacheChecker.Core.Services;

/// <summary>
/// A cloud-sync provider registered with Windows (OneDrive, Dropbox, iCloud...). Anything under
/// one of these folders is synced to the cloud, so wiping a cache there wipes your files.
/// </summary>
/// <param name="Provider">Provider name, e.g. <c>OneDrive</c>.</param>
/// <param name="Path">This user's folder for that provider, as registered.</param>
public sealed record SyncRoot(string Provider, string Path);

/// <summary>
/// Enumerates the cloud-sync roots registered on this machine, straight from the OS instead of
/// guessing OneDrive paths from the environment.
/// </summary>
/// <remarks>
/// Windows keeps one key per registered sync provider:
///
/// <code>
/// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager
///   OneDrive!Personal\UserSyncRoots      REG_SZ  %USERPROFILE%\OneDrive
///   Dropbox\UserSyncRoots                REG_SZ  C:\Users\you\Dropbox
///   iCloudDrive\UserSyncRoots            REG_SZ  C:\Users\you\iCloudDrive
/// </code>
///
/// Each provider's <c>UserSyncRoots</c> holds one <c>REG_SZ</c> per account, keyed by that
/// user's SID, because these roots are per user even though the keys live in HKLM. So we take
/// the subkeys, strip the <c>!Personal</c>/<c>!Business</c> suffix, and keep the value whose
/// name is our SID.
/// </remarks>
public static class SyncRoots
{
    /// <summary>Parent of the <c>UserSyncRoots</c> tree.</summary>
    private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    /// <summary>Every sync root registered for this user. Empty if the registry cannot be read.</summary>
    public static IReadOnlyList<SyncRoot> Current() => Cached.Value;

    /// <summary>
    /// Read at most once per process, on first use. A provider registered after that is not seen
    /// until the next start.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SyncRoot>> Cached = new(Read);

    private static IReadOnlyList<SyncRoot> Read()
    {
        try
        {
            // User can be null for some identities; then the registry is not read and no roots are
            // returned.
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            using var root = Registry.LocalMachine.OpenSubKey(Key);
            if (sid == null || root == null)
            {
                return [];
            }

            // Gathered as plain data so that every selection rule lives in Parse, which needs no
            // registry.
            var entries = new List<(string ProviderKey, IReadOnlyDictionary<string, string> Values)>();
            foreach (var providerKey in root.GetSubKeyNames())
            {
                // Providers without a UserSyncRoots subkey are skipped.
                using var users = root.OpenSubKey(providerKey + @"\UserSyncRoots");
                if (users != null)
                {
                    // Only string values are kept, so DWORD or binary values never reach Parse.
                    // Value names compare case-insensitively, so SID case does not matter.
                    entries.Add((providerKey, users.GetValueNames().Where(v => users.GetValue(v) is string)
                        .ToDictionary(v => v, v => (string)users.GetValue(v)!, StringComparer.OrdinalIgnoreCase)));
                }
            }
            // Distinct uses record equality. Personal and Business accounts with the same folder
            // merge, but different folders stay as two roots with the same provider name.
            return Parse(entries, sid);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // A registry we cannot read must never fail a scan.
            return [];
        }
    }

    /// <summary>
    /// Turns raw registry data into sync roots. <paramref name="entries"/> are
    /// provider subkey names with that subkey's values (value name = owner's SID);
    /// <paramref name="sid"/> is the current user.
    /// </summary>
    public static List<SyncRoot> Parse(IEnumerable<(string ProviderKey, IReadOnlyDictionary<string, string> Values)> entries, string sid) =>
        entries
            .Where(e => e.Values.ContainsKey(sid) && !string.IsNullOrWhiteSpace(e.Values[sid]))
            // "OneDrive!Personal" and "OneDrive!Business" collapse to one provider.
            .Select(e => new SyncRoot(e.ProviderKey.Split('!')[0], e.Values[sid]))
            .Distinct()
            .ToList();

    /// <summary>Well-known sync provider names.</summary>
    public static readonly string[] Named = ["OneDrive", "Dropbox", "iCloudDrive", "Box", "GoogleDrive"];
}
