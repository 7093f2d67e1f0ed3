using System.Collections.Generic;
using System.Diagnostics;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Runs an external tool and captures what it printed.
///
/// Arguments are passed as a list, never as one string, so a path with a space in it
/// is never split.
/// </summary>
internal static class Shell
{
    public static bool TryRun(string file, IEnumerable<string> args, out int exitCode, out string output, int timeoutMs = 120_000)
    {
        exitCode = -1;
        output = string.Empty;

        var start = new ProcessStartInfo
        {
            FileName = file,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(start);
            if (process is null) return false;

            // Both streams are read concurrently, so a child that fills one pipe cannot block
            // while the other waits to be drained.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(timeoutMs))
            {
                // The whole tree is killed because tools such as PowerShell can start child
                // processes.
                try { process.Kill(entireProcessTree: true); } catch { }
                output = "timed out";
                // exitCode stays -1 so the caller can tell a hang from a failure.
                return true;
            }

            // stdout and stderr are joined with nothing in between, so the last line of one can
            // run into the first line of the other.
            output = (stdout.Result + stderr.Result).Trim();
            exitCode = process.ExitCode;
            return true;
        }
        catch
        {
            // A missing executable lands here as a Win32Exception, so false means "could not
            // start".
            return false;
        }
    }

    /// <summary>
    /// Runs a tool with its output inherited by the console.
    ///
    /// Used for long installs, where a captured stream would leave the user staring
    /// at a frozen-looking tool.
    /// </summary>
    public static bool TryRunVisible(string file, IEnumerable<string> args, out int exitCode)
    {
        exitCode = -1;

        // Without redirection the child writes straight to this console.
        var start = new ProcessStartInfo { FileName = file, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(start);
            if (process is null) return false;
            // Waits with no timeout, so a hanging installer blocks the tool.
            process.WaitForExit();
            exitCode = process.ExitCode;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Exists(string command, out string? version, string versionArg = "--version")
    {
        version = null;
        if (!TryRun(command, new[] { versionArg }, out var exitCode, out var output, 15_000)) return false;
        if (exitCode != 0) return false;
        // Many tools print their version on the first line.
        version = output.Split('\n')[0].Trim();
        return true;
    }
}
