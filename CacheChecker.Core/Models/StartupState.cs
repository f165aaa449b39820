namespace CacheChecker.Core.Models;

/// <summary>On or off at the next boot.</summary>
public enum StartupState
{
    /// <summary>
    /// On is 0, so an unset StartupState reads as On, not Unknown.
    /// </summary>
    On,
    Off,
    Unknown
}

/// <summary>Who it runs for.</summary>
public enum StartupScope
{
    User,
    AllUsers
}

/// <summary>Where the entry lives.</summary>
public enum StartupSource
{
    RunUser,      // HKCU Run
    RunMachine,   // HKLM Run
    RunMachine32, // HKLM Run read through WOW6432 on a 64-bit Windows
    FolderUser,   // shell:startup
    FolderCommon, // shell:common startup
    StoreTask     // MSIX app declared in its manifest
}
