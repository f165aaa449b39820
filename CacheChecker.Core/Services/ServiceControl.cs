using System.ServiceProcess;

namespace CacheChecker.Core.Services;

/// <summary>
/// Stopping the service that owns a cache folder, because closing the app that uses it is often
/// not enough.
/// </summary>
public static class ServiceControl
{
    /// <summary>
    /// Stop every named service that is actually running. An already-stopped service is left alone
    /// so it is never restarted afterwards.
    /// </summary>
    /// <returns>Names that were running and were stopped, for the caller to Start() again.</returns>
    public static List<string> StopRunning(IEnumerable<string> names, List<string> errors)
    {
        var stopped = new List<string>();
        foreach (var name in names)
        {
            try
            {
                // An unknown service name surfaces as InvalidOperationException when Status is
                // read. It is caught below.
                using var s = new ServiceController(name);
                if (s.Status == ServiceControllerStatus.Stopped)
                {
                    continue;
                }
                s.Stop();
                // On a 30-second timeout the exception skips the Add, so a service that stops late
                // is never restarted.
                s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                stopped.Add(name);
            }
            catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
            {
                // One failing service is recorded and the loop moves on to the rest.
                errors.Add($"Could not stop service {name}: {e.Message}");
            }
        }
        return stopped;
    }

    /// <summary>
    /// Start the named services, skipping any that are already running.
    /// </summary>
    public static void Start(IEnumerable<string> names, List<string> errors)
    {
        foreach (var name in names)
        {
            try
            {
                using var s = new ServiceController(name);
                if (s.Status != ServiceControllerStatus.Running)
                {
                    // Does not wait for Running. It returns once the start request is sent.
                    s.Start();
                }
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                errors.Add($"Could not restart service {name}: {e.Message}");
            }
        }
    }
}
