using System;
using System.Collections.Generic;
using System.IO;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Locates pyRevit and, crucially, the main.py of the MCP extension on this machine.
/// </summary>
internal static class PyRevitLocator
{
    private const string ExtensionFolder = "mcp-server-for-revit-python.extension";

    /// <summary>%APPDATA%\pyRevit - where pyRevit keeps its config and Extensions.</summary>
    public static string AppDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pyRevit");

    /// <summary>%ProgramData%\pyRevit - the system-wide folder.</summary>
    public static string ProgramDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "pyRevit");

    /// <summary>
    /// Either the config file or the Extensions folder is enough to count pyRevit as installed.
    /// </summary>
    public static bool IsInstalled =>
        File.Exists(ConfigIniPath) || Directory.Exists(Path.Combine(AppDataRoot, "Extensions"));

    public static string ConfigIniPath => Path.Combine(AppDataRoot, "pyRevit_config.ini");

    /// <summary>
    /// Every folder pyRevit discovers extensions from, in pyRevit's own precedence order
    /// (per-user first, then system-wide, then any cloned user folder).
    /// </summary>
    private static IEnumerable<string> ExtensionRoots()
    {
        yield return Path.Combine(AppDataRoot, "Extensions");
        yield return Path.Combine(ProgramDataRoot, "Extensions");

        // pyRevit-* clones next to the per-user pyRevit folder in %APPDATA%.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Only folders named pyRevit-* in %APPDATA% are considered; both capitalisations of the
        // extensions folder are yielded.
        foreach (var clone in SafeDirs(appData, "pyRevit-*"))
        {
            yield return Path.Combine(clone, "extensions");
            yield return Path.Combine(clone, "Extensions");
        }
    }

    /// <summary>
    /// Returns the main.py of an installed MCP extension, or null.
    ///
    /// Matching is by folder name rather than requiring the canonical repo name, because
    /// forks exist - but we still prefer the exact canonical folder when several match.
    /// </summary>
    public static string? FindMainPy()
    {
        foreach (var root in ExtensionRoots())
        {
            if (!Directory.Exists(root)) continue;

            var canonical = Path.Combine(root, ExtensionFolder, "main.py");
            // The canonical folder wins within a root, but a fork in an earlier root still beats
            // the canonical one in a later root.
            if (File.Exists(canonical)) return canonical;

            foreach (var dir in SafeDirs(root, "*.extension"))
            {
                var name = Path.GetFileName(dir).ToLowerInvariant();
                // Both words must appear, case-insensitively, in the folder name, e.g.
                // "my-revit-mcp.extension".
                if (name.Contains("mcp") && name.Contains("revit"))
                {
                    var candidate = Path.Combine(dir, "main.py");
                    if (File.Exists(candidate)) return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Directories matching a pattern, tolerating unreadable parents.
    /// </summary>
    private static IEnumerable<string> SafeDirs(string root, string pattern)
    {
        // EnumerateDirectories is lazy, so this catch covers only errors raised when it is called;
        // errors during iteration still reach the caller.
        try { return Directory.Exists(root) ? Directory.EnumerateDirectories(root, pattern) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
}
