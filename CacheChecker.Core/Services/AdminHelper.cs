using System.Diagnostics;
using System.Security.Principal;

namespace CacheChecker.Core.Services;

public static class AdminHelper
{
    /// <summary>
    /// Reads false for an administrator running unelevated under UAC, because the filtered token
    /// does not carry the role.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Relaunch this executable elevated via ShellExecute's "runas" verb.
    /// Returns false if the user declined UAC.
    /// </summary>
    public static bool RestartAsAdmin()
    {
        try
        {
            // The current process keeps running. Whether it exits is up to the caller.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
