using Microsoft.Win32;

namespace CacheChecker.Core.Services;

/// <summary>
/// Where startup items live: the user's and the machine's registry roots (and the machine's
/// 32-bit view, which holds 32-bit programs' Run values) and the two Startup folders. Reading and
/// writing use the same roots.
/// </summary>
public sealed record StartupRoots(RegistryKey User, RegistryKey Machine, RegistryKey Machine32,
    string UserFolder, string CommonFolder)
{
    /// <summary>This machine's roots.</summary>
    public static StartupRoots Live() => new(Registry.CurrentUser, Registry.LocalMachine,
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
}
