/*
 * Finds the running desktop app by process name and install path, restarts it, and drives the
 * claude CLI to swap pyRevit MCP server entries. ClaudeApp filters processes named claude down to
 * per-user and Store installs, skipping protected ids. Restart works out how to relaunch the app
 * before closing anything. It then starts either the newest per-user executable or the Store app
 * id. ClaudeCli parses `claude mcp list` output and adds the new user-scope entry before removing
 * older matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Detects and restarts a running Claude Desktop so that a freshly written
/// configuration takes effect.
/// </summary>
internal static class ClaudeApp
{
    /// <summary>
    /// A process must match the name and have a path containing one of the markers, so a process
    /// named claude anywhere else is ignored.
    /// </summary>
    private const string ProcessName = "claude";
    private const string PerUserMarker = @"\AnthropicClaude\";
    private const string StoreMarker = @"\WindowsApps\Claude_";

    /// <summary>True when Claude Desktop itself is running (not Claude Code).</summary>
    public static bool IsRunning => DesktopProcesses().Count > 0;

    /// <summary>
    /// Each line reads like "pid 1234  &lt;path&gt;", built from the filtered desktop processes
    /// only.
    /// </summary>
    public static List<string> DescribeRunning() =>
        DesktopProcesses().Select(p => $"pid {p.Id}  {PathOf(p)}").Distinct().ToList();

    private static bool IsStoreBuild(string path) =>
        path.Contains(StoreMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the AnthropicClaude folder under LocalApplicationData is missing, or no app-*
    /// subfolder holds a claude.exe.
    /// </summary>
    private static string? PerUserExecutable
    {
        get
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude");
            if (!Directory.Exists(root))
            {
                return null;
            }

            // Picks the highest version, so "app-0.10" ranks above "app-0.9"; a name that is not a
            // version ranks lowest. The first folder in that order that has a claude.exe wins.
            return Directory.EnumerateDirectories(root, "app-*")
                .OrderByDescending(d => Version.TryParse(Path.GetFileName(d)["app-".Length..], out var version) ? version : new Version())
                .Select(d => Path.Combine(d, "claude.exe"))
                .FirstOrDefault(File.Exists);
        }
    }

    /// <summary>
    /// Both IsRunning and Restart rely on this filter, so a process left out here is never closed
    /// or reported.
    /// </summary>
    private static List<Process> DesktopProcesses()
    {
        var protectedIds = ProtectedProcessIds();
        var result = new List<Process>();

        IEnumerable<Process> candidates;
        try
        {
            candidates = Process.GetProcessesByName(ProcessName);
        }
        catch
        {
            // If enumerating processes throws, the app is treated as not running.
            return result;
        }

        foreach (var process in candidates)
        {
            if (protectedIds.Contains(process.Id))
            {
                continue;
            }

            string? path = PathOf(process);
            // A null path (unreadable module or exited process) drops the process, since the
            // install type cannot be told.
            if (path is not null && (path.Contains(PerUserMarker, StringComparison.OrdinalIgnoreCase) || IsStoreBuild(path)))
            {
                result.Add(process);
            }
        }

        return result;
    }

    private static HashSet<int> ProtectedProcessIds()
    {
        // The current process is always protected, and so is any id parsed from CLAUDE_PID; a
        // missing or non-numeric value adds nothing.
        var ids = new HashSet<int> { Environment.ProcessId };
        if (int.TryParse(Environment.GetEnvironmentVariable("CLAUDE_PID"), out int claudePid))
        {
            ids.Add(claudePid);
        }

        return ids;
    }

    private static string? PathOf(Process process)
    {
        try
        {
            // Reading another process's main module can throw, for example on denied access or
            // after exit, so any failure yields null.
            string? path = process.MainModule?.FileName;
            return string.IsNullOrEmpty(path) ? null : path;
        }
        catch
        {
            return null;
        }
    }

    private static string? StoreAppId()
    {
        // Asks PowerShell's Get-StartApps for the first AppID starting with "Claude_"; a failed
        // run or non-zero exit gives null.
        bool ok = Shell.TryRun("powershell", [
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            "(Get-StartApps | Where-Object { $_.AppID -like 'Claude_*' } | Select-Object -First 1).AppID",
        ],
        out int exitCode, out string output, 20000);

        if (!ok || exitCode != 0)
        {
            return null;
        }

        // Trim also strips the carriage return that precedes each newline in Windows output.
        string? line = output.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
        return string.IsNullOrEmpty(line) ? null : line;
    }

    /// <summary>
    /// Returns true only when every process closed and a relaunch was started; otherwise error says
    /// which stage failed.
    /// </summary>
    public static bool Restart(out string? error)
    {
        error = null;
        var processes = DesktopProcesses();
        if (processes.Count == 0)
        {
            error = "Claude Desktop does not appear to be running.";
            return false;
        }

        // The install type and relaunch target are settled before closing, because PathOf needs
        // the processes still alive to read their paths.
        bool isStore = processes.Select(PathOf).Any(p => p is not null && IsStoreBuild(p));
        string? appId = isStore ? StoreAppId() : null;
        string? exe = isStore ? null : PerUserExecutable;

        foreach (var process in processes)
        {
            try
            {
                // A graceful close is tried first; if there is no window to close or it takes over
                // 10 s, the process is killed.
                if (!process.CloseMainWindow() || !process.WaitForExit(10000))
                {
                    process.Kill();
                }

                process.WaitForExit(10000);
            }
            catch (Exception exception)
            {
                // The first failure ends the loop, so processes later in the list stay running.
                error = "Could not close Claude Desktop: " + exception.Message;
                return false;
            }
        }

        try
        {
            if (isStore)
            {
                // At this point the app is already closed, so a missing app id leaves it stopped
                // and the message tells the user to start it.
                if (appId is null)
                {
                    error = "Claude Desktop was closed but its Store app id was not found - start it from the Start menu.";
                    return false;
                }

                // Launching shell:appsFolder\<AppID> through explorer.exe is how a packaged app is
                // started by its app id.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = @"shell:appsFolder\" + appId,
                    UseShellExecute = true,
                });
                return true;
            }

            if (exe is null)
            {
                error = "Claude Desktop was closed but its executable was not found - start it yourself.";
                return false;
            }

            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            error = "Could not start Claude Desktop again: " + exception.Message;
            return false;
        }
    }
}

/// <summary>
/// Manages Claude Code's user-scope MCP servers through its own CLI.
/// </summary>
internal static class ClaudeCli
{
    private const string Scope = "user";

    /// <summary>
    /// Availability means `claude --version` ran; the version text comes back through the out
    /// parameter.
    /// </summary>
    public static bool IsAvailable(out string? version) =>
        Shell.Exists("claude", out version, "--version");

    /// <summary>Name and connection details of every configured server.</summary>
    public static List<(string Name, string Details)> List()
    {
        var result = new List<(string, string)>();
        // A failed run or non-zero exit yields an empty list, so Configure then finds nothing to
        // replace.
        if (!Shell.TryRun("claude", ["mcp", "list"], out int exitCode, out string output, 120000) || exitCode != 0)
        {
            return result;
        }

        foreach (string raw in output.Split('\n'))
        {
            string line = raw.Trim();
            // Blank lines and the "Checking…" progress header carry no server.
            if (line.Length == 0 || line.StartsWith("Checking", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // "Name: connection - status"
            int sep = line.IndexOf(':');
            // Splitting at the first colon keeps colons in the details; for example "pyrevit: uv
            // run … - Connected" gives ("pyrevit", "uv run … - Connected").
            if (sep <= 0)
            {
                continue;
            }

            result.Add((line[..sep].Trim(), line[(sep + 1)..].Trim()));
        }

        return result;
    }

    public static bool Remove(string name, out string? error)
    {
        error = null;
        // "could not run" means the CLI never started; a non-zero exit instead reports the first
        // non-blank output line.
        if (!Shell.TryRun("claude", ["mcp", "remove", name], out int exitCode, out string output, 60000))
        {
            error = "could not run the claude CLI";
            return false;
        }

        if (exitCode == 0)
        {
            return true;
        }

        error = FirstLine(output);
        return false;
    }

    public static bool AddJson(string name, System.Text.Json.Nodes.JsonObject entry, out string? error)
    {
        error = null;
        string json = entry.ToJsonString();
        // The entry is passed as one JSON string argument and always added at user scope.
        if (!Shell.TryRun("claude", ["mcp", "add-json", name, json, "-s", Scope], out int exitCode, out string output, 60000))
        {
            error = "could not run the claude CLI";
            return false;
        }

        if (exitCode == 0)
        {
            return true;
        }

        error = FirstLine(output);
        return false;
    }

    /// <summary>
    /// Replaces every pyRevit MCP server in Claude Code's user scope with one
    /// "Revit Connector" entry. The other entries are removed only after ours
    /// was added.
    /// </summary>
    public static bool Configure(string mainPy, bool dryRun, out List<string> removed, out string? error)
    {
        removed = new List<string>();
        error = null;

        var replaced = List()
            .Where(server => IsPyRevitServer(server.Name, server.Details))
            .Select(server => server.Name)
            .ToList();

        // A dry run only reports the names that would be replaced and changes nothing.
        if (dryRun)
        {
            removed = replaced;
            return true;
        }

        // An existing entry already under the target name is removed first, so the add starts from
        // no entry with that name.
        string? ours = replaced.FirstOrDefault(n => n.Equals(Options.ServerName, StringComparison.OrdinalIgnoreCase));
        if (ours is not null)
        {
            Remove(ours, out _);
        }

        if (!AddJson(Options.ServerName, ClaudeConfig.BuildServerEntry(mainPy), out error))
        {
            // If the add fails, an entry built from the same mainPy is added back under the old
            // name, and the error from the failed add is returned.
            if (ours is not null)
            {
                AddJson(ours, ClaudeConfig.BuildServerEntry(mainPy), out _);
            }
            return false;
        }

        // Other matches are removed only after the add succeeded; a failed removal is reported but
        // does not make Configure fail, and removed lists only what went.
        foreach (string name in replaced.Where(n => n != ours))
        {
            if (Remove(name, out string? removeError))
            {
                removed.Add(name);
            }
            else
            {
                Ui.Info($"could not remove \"{name}\": {removeError}");
            }
        }

        return true;
    }

    /// <summary>
    /// A server matches by exact target name, by "pyrevit" in its name, or by the package name in
    /// its details, all case-insensitive.
    /// </summary>
    private static bool IsPyRevitServer(string name, string details) =>
        name.Equals(Options.ServerName, StringComparison.OrdinalIgnoreCase)
        || name.Contains("pyrevit", StringComparison.OrdinalIgnoreCase)
        || details.Contains("mcp-server-for-revit-python", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty or all-blank output gives "unknown error".
    /// </summary>
    private static string FirstLine(string text) =>
        text.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "unknown error";
}
