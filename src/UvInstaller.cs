using System;
using System.Collections.Generic;
using System.IO;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Installs Astral's `uv` when it is not already present.
/// </summary>
internal static class UvInstaller
{
    /// <summary>
    /// Fetches the installer script and runs it in the same PowerShell session.
    /// </summary>
    private const string Script = "irm https://astral.sh/uv/install.ps1 | iex";

    public const string ManualHint = "Install it with:  powershell -c \"irm https://astral.sh/uv/install.ps1 | iex\"  (or: winget install --id astral-sh.uv -e)";

    /// <summary>
    /// Every place the installer is known to drop `uv`. Checked directly so a fresh
    /// install is usable in this session without restarting the terminal.
    /// </summary>
    private static IEnumerable<string> KnownLocations()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        yield return Path.Combine(home, ".local", "bin", "uv.exe");
        yield return Path.Combine(localAppData, "Programs", "uv", "uv.exe");
        yield return Path.Combine(localAppData, "Microsoft", "WinGet", "Links", "uv.exe");
    }

    public static bool IsInstalled(out string? version) =>
        Shell.Exists("uv", out version, "--version");

    /// <summary>
    /// Runs Astral's installer and reports what it did.
    /// </summary>
    public static bool Install(out string? version, out string error)
    {
        version = null;
        // Every return path below either succeeds or assigns a message, so callers only read error
        // after a false result.
        error = null!;

        // Inherit stdout/stderr: the script narrates its own progress and the user should see it.
        if (!Shell.TryRunVisible("powershell", [
                "-NoProfile",
                "-ExecutionPolicy", "Bypass",
                "-Command", Script]
            , out int exit))
        {
            error = "Could not start powershell.";
            return false;
        }

        if (exit != 0)
        {
            error = $"The install script exited with code {exit}.";
            return false;
        }

        // The script edits the stored user PATH, which this process does not see; without a
        // refresh the check below would fail even after a good install.
        RefreshPath();

        // A zero exit code alone is not trusted; success requires uv to answer `--version`.
        if (IsInstalled(out version))
            return true;

        error = "The install script finished but uv is still not reachable. Open a new terminal and check `uv --version`.";
        return false;
    }

    /// <summary>
    /// Picks up the PATH additions an installer made without making the user restart.
    /// </summary>
    public static void RefreshPath()
    {
        var entries = new List<string>();

        // This process's own PATH first, so anything else the installer did is preserved.
        string? current = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(current))
            entries.Add(current);

        // Machine before User, matching the order Windows uses to build a new session's PATH.
        // Repeated directories are not removed; a duplicate only costs a lookup.
        foreach (EnvironmentVariableTarget scope in new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
        {
            string? value = Environment.GetEnvironmentVariable("PATH", scope);
            if (!string.IsNullOrEmpty(value))
                entries.Add(value);
        }

        // And the directories we know the installers use, in case PATH was never updated.
        foreach (string candidate in KnownLocations())
        {
            // Only directories that actually hold uv.exe are added, so missing install locations
            // never reach PATH.
            if (!File.Exists(candidate))
                continue;

            string? dir = Path.GetDirectoryName(candidate);
            if (!string.IsNullOrEmpty(dir))
                entries.Add(dir);
        }

        // If nothing was found, PATH is left as it is rather than cleared.
        if (entries.Count > 0)
            Environment.SetEnvironmentVariable("PATH", string.Join(';', entries));
    }
}
