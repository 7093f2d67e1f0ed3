using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Finds every Claude config file that might be the one being used.
///
/// Why this is a whole class and not a file path: Windows will happily hold more than
/// one Claude config on disk at once - a classic MSIX-install-over-an-EXE-install,
/// or a pinned CLAUDE_CONFIG_DIR.
/// </summary>
internal static class ConfigLocator
{
    public const string DesktopFileName = "claude_desktop_config.json";
    public const string CodeFileName = ".claude.json";

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Where Claude Desktop reads the config from on a normal install.</summary>
    public static string DesktopDefault => Path.Combine(AppData, "Claude", DesktopFileName);

    /// <summary>Where Claude Code reads the config from by default.</summary>
    public static string CodeDefault => Path.Combine(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") ?? UserProfile, CodeFileName);

    /// <summary>
    /// Everything that looks like a Claude config, best guess first.
    ///
    /// deepSearch adds a bounded file-system sweep for the case where neither the standard
    /// location nor a running process tells us anything - a Store app that rewrote its own
    /// paths, a portable copy, or a redirected %APPDATA%.
    /// </summary>
    public static List<ClaudeConfigFile> Discover(bool deepSearch = true)
    {
        var found = new List<ClaudeConfigFile>();
        // Case-insensitive because Windows paths are; the same file reached by two routes with
        // different casing is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Drops blank paths, paths GetFullPath rejects, files that do not exist, and any full path
        // already added, so the first source to reach a file names it.
        void Add(string? path, ClaudeKind kind, string source)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string full;
            try { full = Path.GetFullPath(path); } catch { return; }
            // The existence check comes before seen.Add, so a missing path is never marked as
            // seen.
            if (!File.Exists(full) || !seen.Add(full)) return;
            found.Add(new ClaudeConfigFile(full, kind, source));
        }

        // 1. $CLAUDE_CONFIG_DIR wins for Claude Code. Claude Desktop ignores it entirely, so
        //    only Code files live under it - otherwise we would write the MCP server into a
        //    config Desktop never reads.
        //    It can be a list (Windows uses ';'), though in practice it is one directory.
        var configDir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        bool pinned = !string.IsNullOrWhiteSpace(configDir);
        if (pinned)
        {
            // Empty and whitespace-only entries are dropped, so "a;;b;" yields two directories.
            foreach (var dir in configDir!.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Add(Path.Combine(dir, CodeFileName), ClaudeKind.Code, "CLAUDE_CONFIG_DIR");
        }

        // 2. Claude Desktop - %APPDATA%\Claude\claude_desktop_config.json.
        Add(Path.Combine(AppData, "Claude", DesktopFileName), ClaudeKind.Desktop, "%APPDATA%");

        // 3. Claude Code - %USERPROFILE%\.claude.json. Only when nothing is pinning it elsewhere.
        if (!pinned)
            Add(Path.Combine(UserProfile, CodeFileName), ClaudeKind.Code, "%USERPROFILE%");

        // 4. The directory a running Claude Desktop was actually launched from. This is the one
        //    that matters for the restart step, and the one a Store/MSIX install always differs on.
        foreach (var dir in RunningUserDataDirs())
            Add(Path.Combine(dir, DesktopFileName), ClaudeKind.Desktop, "running app");

        // 5. Store / MSIX packages, which virtualize %APPDATA%.
        foreach (var dir in PackagedAppDataDirs())
            Add(Path.Combine(dir, "Claude", DesktopFileName), ClaudeKind.Desktop, "Store app");

        // 6. Other places the same thing has been seen.
        Add(Path.Combine(LocalAppData, "Claude", DesktopFileName), ClaudeKind.Desktop, "%LOCALAPPDATA%");
        Add(Path.Combine(UserProfile, "AppData", "Roaming", "Claude", DesktopFileName), ClaudeKind.Desktop, "profile");
        Add(Path.Combine(UserProfile, ".config", "claude", CodeFileName), ClaudeKind.Code, "XDG-style");

        // 7. Last resort: sweep.
        if (found.Count == 0 && deepSearch)
        {
            // The sweep runs only when every earlier source came up empty, so a single hit
            // anywhere above skips it.
            foreach (var (path, kind) in Sweep())
                Add(path, kind, "search");
        }

        // Order is insertion order: pinned Code files, then the standard Desktop file, then
        // everything else in the numbered order above.
        return found;
    }

    /// <summary>
    /// The user-data dir a running Claude Desktop was launched with, if readable.
    ///
    /// Electron apps put it on their command line (<c>--user-data-dir="..."</c>). An MSIX
    /// install often gets a private per-user directory there instead of the documented
    /// one under <c>%APPDATA%</c>. Needs no admin rights: it asks Windows for the process's
    /// own command line.
    /// </summary>
    private static IEnumerable<string> RunningUserDataDirs()
    {
        // No Claude Desktop, nothing to ask. The processes are only counted, so they are disposed
        // at once.
        var desktop = SafeProcesses("Claude").ToList();
        desktop.ForEach(process => process.Dispose());
        if (desktop.Count == 0) yield break;

        foreach (var commandLine in ClaudeCommandLines())
        {
            var flag = commandLine.IndexOf("--user-data-dir", StringComparison.OrdinalIgnoreCase);
            if (flag < 0) continue;

            // Handles both "--user-data-dir=value" and "--user-data-dir value"; leading '=' and
            // spaces are stripped together.
            var rest = commandLine.Substring(flag + "--user-data-dir".Length).TrimStart('=', ' ');
            string dir;
            if (rest.StartsWith('"'))
            {
                var close = rest.IndexOf('"', 1);
                // An opening quote with no closing one is skipped rather than guessed at.
                if (close < 0) continue;
                dir = rest.Substring(1, close - 1);
            }
            else
            {
                // An unquoted value ends at the first space, so an unquoted path containing a
                // space is cut short and then fails the Directory.Exists check.
                dir = rest.Split(' ')[0];
            }

            if (Directory.Exists(dir)) yield return dir;
        }
    }

    private static IEnumerable<string> ClaudeCommandLines()
    {
        // The output is one command line per line rather than CSV, which quoted paths would break.
        // One fixed, argument-free command - there is nothing to inject.
        const string command =
            "Get-CimInstance Win32_Process -Filter \"Name='claude.exe'\" | ForEach-Object { $_.CommandLine }";

        // A failed start, a non-zero exit or a timeout all yield no command lines, never an
        // exception.
        if (!Shell.TryRun("powershell", new[] { "-NoProfile", "-NonInteractive", "-Command", command },
                out var exitCode, out var output, 20_000) || exitCode != 0)
        {
            return Array.Empty<string>();
        }

        // Splitting on '\n' with TrimEntries also strips the '\r' of Windows line endings.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// %LOCALAPPDATA%\Packages\&lt;PackageFamilyName&gt;\LocalCache\Roaming and \Local.
    ///
    /// A packaged app gets a virtualized copy of both directories; mirroring them catches a
    /// config the running process would never consult, or fails to write to.
    /// </summary>
    private static IEnumerable<string> PackagedAppDataDirs()
    {
        var packages = Path.Combine(LocalAppData, "Packages");
        if (!Directory.Exists(packages)) yield break;

        IEnumerable<string> families;
        // Enumeration can throw on an unreadable Packages folder; that simply ends the list.
        try { families = Directory.EnumerateDirectories(packages, "*Claude*"); }
        catch { yield break; }

        foreach (var package in families)
        {
            // Both paths are yielded whether or not they exist; Add filters out missing files
            // later.
            yield return Path.Combine(package, "LocalCache", "Roaming");
            yield return Path.Combine(package, "LocalCache", "Local");
        }
    }

    /// <summary>
    /// Bounded search for both file names. Never recursive into system trees or links, never
    /// past a time budget - a machine with no config must still finish quickly.
    /// </summary>
    private static IEnumerable<(string Path, ClaudeKind Kind)> Sweep()
    {
        var stopwatch = Stopwatch.StartNew();
        var found = new List<(string, ClaudeKind)>();

        // Depths are kept small so the sweep stays fast; Packages gets the deepest limit because a
        // config sits several levels below each package folder.
        var roots = new (string Root, int Depth)[]
        {
            (AppData, 3),
            (UserProfile, 2),
            (LocalAppData, 3),
            (Path.Combine(LocalAppData, "Packages"), 5),
        };

        foreach (var (root, depth) in roots)
        {
            if (!Directory.Exists(root)) continue;

            foreach (var (file, kind) in new[] { (DesktopFileName, ClaudeKind.Desktop), (CodeFileName, ClaudeKind.Code) })
            {
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = depth,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
                };

                try
                {
                    foreach (var path in Directory.EnumerateFiles(root, file, options))
                    {
                        found.Add((path, kind));
                        // The 20-second budget is checked per file and again after each root, so a
                        // slow enumeration that finds nothing is only stopped between roots.
                        if (stopwatch.Elapsed > TimeSpan.FromSeconds(20)) return found;
                    }
                }
                catch
                {
                    // A root we cannot walk is not worth failing the whole discovery for.
                }

                if (stopwatch.Elapsed > TimeSpan.FromSeconds(20)) return found;
            }
        }

        return found;
    }

    private static IEnumerable<Process> SafeProcesses(string name)
    {
        // Any failure to list processes counts as "not running".
        try { return Process.GetProcessesByName(name); }
        catch { return Array.Empty<Process>(); }
    }
}
