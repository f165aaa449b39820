namespace CacheChecker.Core.Models;

/// <summary>One program that runs at sign-in.</summary>
public sealed class StartupItem
{
    /// <summary>Identifies the item.</summary>
    public string Id { get; set; } = "";

    /// <summary>What the user sees.</summary>
    public string Name { get; set; } = "";

    /// <summary>The raw command line, exactly as stored.</summary>
    public string Command { get; set; } = "";

    /// <summary>Path of the program the item starts.</summary>
    public string ProgramPath { get; set; }

    /// <summary>Whether <see cref="ProgramPath"/> still exists.</summary>
    public bool ProgramFound { get; set; }

    /// <summary>The friendly app name; empty when there is none.</summary>
    public string AppName { get; set; } = "";

    /// <summary>The "Publisher" column.</summary>
    public string Publisher { get; set; }

    /// <summary>
    /// Source feeds CanToggle: a StoreTask item can never be toggled, even when it has a flag key.
    /// </summary>
    public StartupSource Source { get; set; }
    /// <summary>
    /// Scope plays no part in CanToggle; only Source and FlagKey decide it.
    /// </summary>
    public StartupScope Scope { get; set; }

    /// <summary>
    /// State is set independently of CanToggle, so an item that cannot be switched still holds one.
    /// </summary>
    public StartupState State { get; set; }

    /// <summary>
    /// Registry subkey that holds this item's enabled flag, or <c>null</c> when it has none.
    /// </summary>
    public string? FlagKey { get; set; }

    /// <summary>Backing file, or <c>null</c> when the item has none.</summary>
    public string? FilePath { get; set; }

    /// <summary>Whether the item can be switched on and off: never for Store tasks, and only with a flag key.</summary>
    public bool CanToggle => Source != StartupSource.StoreTask && FlagKey is not null;
}
