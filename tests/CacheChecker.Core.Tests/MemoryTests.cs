/*
 * Tests MemoryPressure.From, which grades the in-use share of total memory, and AppMemory.Group,
 * which totals processes by name.
 */
using CacheChecker.Core.Models;

namespace CacheChecker.Core.Tests;

public sealed class MemoryTests
{
    [Theory]
    [InlineData(7994, MemoryPressureLevel.Normal)]
    [InlineData(7996, MemoryPressureLevel.Busy)]
    [InlineData(9004, MemoryPressureLevel.Busy)]
    [InlineData(9006, MemoryPressureLevel.Critical)]
    [InlineData(12000, MemoryPressureLevel.Critical)]
    public void FromClassifiesTheRoundedPercentageAndKeepsTheFillUnrounded(long inUse, MemoryPressureLevel level)
    {
        // The total is 10000 and the second value is the total minus the amount in use. The cases
        // show rounding to one decimal: 79.94 becomes 79.9, Normal; 79.96 becomes 80.0, Busy;
        // 90.04 is Busy; 90.06 is Critical. 120% in use fills only to 1.
        var pressure = MemoryPressure.From(new MemorySnapshot(10000, 10000 - inUse, 0, 0, 0));

        Assert.Equal(level, pressure.Level);
        Assert.Equal(Math.Min(inUse / 10000.0, 1), pressure.Fill);
    }

    [Fact]
    public void FromReadsAZeroTotalAsNothingInUse() =>
        Assert.Equal(new MemoryPressure(MemoryPressureLevel.Normal, 0), MemoryPressure.From(new MemorySnapshot(0, 0, 0, 0, 0)));

    /// <summary>
    /// chrome and Chrome merge to 150 over 2 processes under the first spelling, and the limit of 2
    /// rows drops tiny.
    /// </summary>
    [Fact]
    public void GroupRollsProcessesUpByNameLargestFirstAndKeepsCountRows() =>
        Assert.Equal(
            [new AppMemory("chrome", 150, 2), new AppMemory("code", 120, 1)],
            AppMemory.Group([("chrome", 100), ("code", 120), ("Chrome", 50), ("tiny", 10)], 2));
}
