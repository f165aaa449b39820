namespace CacheChecker.Core.Models;

/// <summary>
/// How a target is cleaned. <c>DeleteContents</c> empties the folder in place.
/// "Command" runs a console tool, "PowerShell" runs a PowerShell cmdlet,
/// and "Manual" only opens the documentation.
/// </summary>
public enum CleanStrategy
{
    /// <summary>
    /// Declared first, so an unset CleanStrategy defaults to DeleteContents.
    /// </summary>
    DeleteContents,
    Command,
    PowerShell,
    Manual
}

/// <summary>How a file view removes an item the user asked to clean.</summary>
public enum DeleteMode
{
    /// <summary>Reclaims the space immediately; not recoverable.</summary>
    Permanent,

    /// <summary>Sends it to the Recycle Bin so it can be restored.</summary>
    RecycleBin
}
