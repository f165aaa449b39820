using System.Diagnostics;
using System.Text.RegularExpressions;
using CacheChecker.Core.Models;
using Microsoft.Win32;

namespace CacheChecker.Core.Services;

/// <summary>Reads what starts at sign-in: Run values, Startup folder shortcuts and Store apps' startup tasks.</summary>
public static class StartupReader
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Parent of the Run, Run32 and StartupFolder keys where Windows keeps each item's on/off flag,
    /// under HKCU for the user's items and HKLM for every user's.
    /// </summary>
    internal const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>One subkey per package family, holding one subkey per startup task with its State.</summary>
    private const string AppData =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    public static List<StartupItem> Read(StartupRoots roots)
    {
        List<StartupItem> items = [];
        ReadRun(items, roots, roots.User, StartupSource.RunUser, StartupScope.User, "Run");
        ReadRun(items, roots, roots.Machine, StartupSource.RunMachine, StartupScope.AllUsers, "Run");
        ReadRun(items, roots, roots.Machine32, StartupSource.RunMachine32, StartupScope.AllUsers, "Run32");
        ReadFolder(items, roots, roots.UserFolder, StartupSource.FolderUser, StartupScope.User);
        ReadFolder(items, roots, roots.CommonFolder, StartupSource.FolderCommon, StartupScope.AllUsers);
        ReadTasks(items, roots.User);
        return items;
    }

    private static void ReadRun(List<StartupItem> items, StartupRoots roots, RegistryKey root,
        StartupSource source, StartupScope scope, string flagKey)
    {
        using var run = root.OpenSubKey(Run);
        foreach (var name in run?.GetValueNames() ?? [])
        {
            // Kept as stored; ProgramOf expands the variables.
            var command = run!.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
            items.Add(Make(roots, source, scope, name, command, flagKey, name));
        }
    }

    private static void ReadFolder(List<StartupItem> items, StartupRoots roots, string folder,
        StartupSource source, StartupScope scope)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        // The shell's own object reads the shortcut's target and arguments.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        foreach (var file in Directory.EnumerateFiles(folder, "*.lnk"))
        {
            var link = shell.CreateShortcut(file);
            string command = ($"\"{link.TargetPath}\" " + link.Arguments).Trim();
            var item = Make(roots, source, scope, Path.GetFileNameWithoutExtension(file), command,
                "StartupFolder", Path.GetFileName(file));
            item.FilePath = file;
            items.Add(item);
        }
    }

    private static void ReadTasks(List<StartupItem> items, RegistryKey user)
    {
        using var apps = user.OpenSubKey(AppData);
        foreach (var family in apps?.GetSubKeyNames() ?? [])
        {
            using var package = apps!.OpenSubKey(family);
            foreach (var task in package?.GetSubKeyNames() ?? [])
            {
                // Only a package's startup tasks carry a State DWORD.
                using var key = package!.OpenSubKey(task);
                if (key?.GetValue("State") is int state)
                {
                    items.Add(new StartupItem
                    {
                        Id = $"{StartupSource.StoreTask}\\{family}\\{task}",
                        Name = $"{family.Split('_')[0]} · {task}",
                        ProgramPath = "",
                        Publisher = "",
                        Source = StartupSource.StoreTask,
                        Scope = StartupScope.User,
                        // 0 and 1 are off (by default, by the user), 3 off by policy, 2 on, 4 on by policy.
                        State = state is 2 or 4 ? StartupState.On : StartupState.Off,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Builds one Run or folder item; its flag is value <paramref name="flagName"/> of
    /// StartupApproved\<paramref name="flagKey"/> in the item's scope.
    /// </summary>
    private static StartupItem Make(StartupRoots roots, StartupSource source, StartupScope scope,
        string name, string command, string flagKey, string flagName)
    {
        var program = ProgramOf(command);
        // A bare name such as "ctfmon.exe" runs from PATH, where System32 is.
        if (!Path.IsPathRooted(program))
            program = CommandRunner.FindOnPath(program) ?? program;
        var found = File.Exists(program);
        var info = found ? FileVersionInfo.GetVersionInfo(program) : null;
        using var flags = (scope == StartupScope.User ? roots.User : roots.Machine).OpenSubKey(Approved + flagKey);
        return new StartupItem
        {
            Id = $"{source}\\{flagName}",
            Name = name,
            Command = command,
            ProgramPath = program,
            ProgramFound = found,
            AppName = info?.FileDescription is { Length: > 0 } description ? description : info?.ProductName ?? "",
            Publisher = info?.CompanyName ?? "",
            Source = source,
            Scope = scope,
            FlagKey = flagKey,
            State = StateOf(flags?.GetValue(flagName) as byte[]),
        };
    }

    /// <summary>
    /// The program a command line starts, variables expanded: the quoted part, else everything up
    /// to the first ".exe" that ends a word (so a path with spaces stays whole), else up to the
    /// first space.
    /// </summary>
    internal static string ProgramOf(string command)
    {
        var line = Environment.ExpandEnvironmentVariables(command.Trim());
        if (line.StartsWith('"'))
        {
            return line.Split('"')[1];
        }

        var exe = Regex.Match(line, @"^.*?\.exe(?=\s|$)", RegexOptions.IgnoreCase);
        return exe.Success ? exe.Value : line.Split(' ')[0];
    }

    /// <summary>
    /// An item's state from its StartupApproved value: none is on; a first byte of 02 or 06 is
    /// on, 03 or 07 off; anything else unknown.
    /// </summary>
    internal static StartupState StateOf(byte[]? flag) => flag switch
    {
        null => StartupState.On,
        [2 or 6, ..] => StartupState.On,
        [3 or 7, ..] => StartupState.Off,
        _ => StartupState.Unknown,
    };
}
