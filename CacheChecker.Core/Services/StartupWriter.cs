using System.Buffers.Binary;
using System.Security;
using CacheChecker.Core.Models;
using Microsoft.Win32;

namespace CacheChecker.Core.Services;

/// <summary>Turns startup items on or off the way Task Manager does, through their StartupApproved flag.</summary>
public static class StartupWriter
{
    /// <summary>
    /// False when the program runs packaged: its registry writes go to the package's private copy
    /// and never reach Windows' own.
    /// </summary>
    public static bool CanWrite => !PackageInfo.IsPackaged;

    /// <summary>Writes the item's flag in its scope. Null on success, else a short failure text.</summary>
    public static string? SetOn(StartupItem item, bool on, StartupRoots roots, bool elevated)
    {
        if (!item.CanToggle)
        {
            return "This item can't be switched here";
        }
        if (item.Scope == StartupScope.AllUsers && !elevated)
        {
            return "Needs administrator rights";
        }

        // On is 02 then zeros; off is 03, three zeros, then when it was turned off as a FILETIME.
        var value = new byte[12];
        value[0] = on ? (byte)2 : (byte)3;
        if (!on)
        {
            BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        }

        try
        {
            using var key = (item.Scope == StartupScope.User ? roots.User : roots.Machine)
                .CreateSubKey(StartupReader.Approved + item.FlagKey);
            // A shortcut's flag is named by its file name, a Run value's by the value name.
            key.SetValue(item.FilePath is null ? item.Name : Path.GetFileName(item.FilePath), value,
                RegistryValueKind.Binary);
            return null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return "Couldn't write the setting: " + e.Message;
        }
    }
}
