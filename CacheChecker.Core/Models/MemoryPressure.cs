namespace CacheChecker.Core.Models;

/// <summary>The three states the RAM sidebar card shows.</summary>
/// <remarks>
/// <para>Derived from usage fill, not some separate reading, so the bar and the
/// named state can never disagree.</para>
/// </remarks>
public enum MemoryPressureLevel
{
    /// <summary>Fill below 80%.</summary>
    Normal,
    /// <summary>Fill from 80% to 90%.</summary>
    Busy,
    /// <summary>Fill above 90%.</summary>
    Critical
}

/// <summary>Where RAM sits now, at the level the page classifies it.</summary>
/// <param name="Level">The state the card names, which follows the fill.</param>
/// <param name="Fill">Usage as a 0–1 fraction of the total — what the bar is drawn to.</param>
public sealed record MemoryPressure(MemoryPressureLevel Level, double Fill)
{
    /// <summary>Classifies a memory snapshot.</summary>
    /// <remarks>
    /// <para>Under 80% is normal, 80–90% is busy, and above 90% is critical.</para>
    /// <para>The percentage is rounded to one decimal before it is compared.</para>
    /// </remarks>
    /// <param name="snapshot">Physical memory counts; a zero total reads as nothing in use.</param>
    public static MemoryPressure From(MemorySnapshot snapshot)
    {
        // Returns early rather than divide by a zero total.
        if (snapshot.Total <= 0) return new MemoryPressure(MemoryPressureLevel.Normal, 0);

        // Clamped so an in-use count above the total, or a negative one, still draws within the
        // bar.
        var fill = Math.Clamp((double)snapshot.InUse / snapshot.Total, 0, 1);
        // Rounded before comparing: 79.96% becomes 80.0 and reads Busy, and 90.04% becomes 90.0
        // and stays Busy.
        var percent = Math.Round(fill * 100, 1);
        var level = percent > 90 ? MemoryPressureLevel.Critical
                  : percent >= 80 ? MemoryPressureLevel.Busy
                  : MemoryPressureLevel.Normal;
        // The bar gets the unrounded fraction.
        return new MemoryPressure(level, fill);
    }
}
