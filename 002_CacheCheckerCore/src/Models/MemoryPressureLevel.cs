namespace CacheChecker.Core.Models;

/// <summary>
/// How tight memory is here.
/// </summary>
public enum MemoryPressureLevel
{
    /// <summary>
    /// Keep this order: values 0 to 2 rise with pressure.
    /// </summary>
    Normal,

    Elevated,

    High
}
