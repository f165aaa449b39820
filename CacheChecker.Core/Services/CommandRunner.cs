using System.Diagnostics;

namespace CacheChecker.Core.Services;

/// <summary>
/// Vendor cleanup commands (winget, pip, docker...), run without a window and with their
/// output captured.
/// </summary>
public static class CommandRunner
{
    /// <summary>
    /// The file named by a bare <paramref name="command"/> as PATH would resolve it (PATHEXT
    /// order), or null. Absolute and relative commands are <see cref="File.Exists"/>'s job;
    /// this one is for commands handed around as names.
    /// </summary>
    public static string? FindOnPath(string command)
    {
        // Used when PATHEXT is unset.
        var exts = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Directories are tried in PATH order and the first hit wins. The current directory is not
        // searched.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // A name that already has an extension, like "npm.cmd", is tried only as given.
            foreach (var ext in Path.HasExtension(command) ? new[] { "" } : exts)
            {
                try
                {
                    // Quoted PATH entries such as "C:\Program Files\x" are unquoted before
                    // combining.
                    var candidate = Path.Combine(dir.Trim('"'), command + ext);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                    // A junk PATH entry must not abort the search.
                }
            }
        }
        return null;
    }

    /// <summary>Windows PowerShell, by absolute path.</summary>
    public static string PowerShellPath => Path.Combine(
        Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Run a command without a window and return its exit code with the combined output.
    /// Cancelling kills the whole process tree.
    /// </summary>
    public static (int Code, string Output) Run(string file, string arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + file);
        // Both pipes are drained concurrently before waiting. Reading one only after exit can hang
        // once the other pipe's buffer fills.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        try
        {
            // Blocks on the async wait so that the token can interrupt it.
            p.WaitForExitAsync(ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } // already exited
            throw;
        }
        // stdout comes first, then stderr. The two are concatenated, not interleaved in the order
        // they were written.
        return (p.ExitCode, (stdout.Result + stderr.Result).Trim());
    }
}
