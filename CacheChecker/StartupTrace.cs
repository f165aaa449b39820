using System.Diagnostics;

namespace CacheChecker;

/// <summary>Marks how long after the process started each step of the start was reached, in the debug trace.</summary>
public static class StartupTrace
{
    public static void Mark(string label) =>
        Debug.WriteLine($"[{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds,7:0} ms] {label}");
}
