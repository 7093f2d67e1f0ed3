using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Reads and rewrites pyRevit_config.ini, preserving every comment and section pyRevit
/// wrote there.
///
/// Line-oriented deliberately: lines outside the keys being set are round-tripped verbatim.
/// </summary>
internal static class RoutesConfig
{
    private const string Section = "routes";

    /// <summary>What must be true for the MCP server to be reachable.</summary>
    private static readonly (string Key, string Value)[] Desired =
    {
        // The host is pinned to the IPv4 loopback address.
        ("active", "true"),
        ("server_host", "\"127.0.0.1\""),
        ("server_port", "48884"),
    };

    /// <summary>
    /// Applies the desired values, adding them if absent and replacing them if different.
    ///
    /// Returned list names the keys that were actually changed, so the report can say
    /// exactly what happened rather than "ok".
    /// </summary>
    public static List<string> Apply(string iniPath, bool dryRun, bool backup, out string? backupPath)
    {
        backupPath = null;
        var changed = new List<string>();
        // A missing ini is treated as empty, so the whole section is created and the file is
        // written fresh.
        var lines = File.Exists(iniPath) ? File.ReadAllLines(iniPath).ToList() : new List<string>();

        var sectionStart = lines.FindIndex(l => IsSectionHeader(l, Section));

        if (sectionStart < 0)
        {
            // The whole [routes] section is missing: add it with the desired keys.
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1])) lines.Add("");
            lines.Add($"[{Section}]");
            foreach (var (key, value) in Desired)
            {
                lines.Add($"{key} = {value}");
                changed.Add(key);
            }
            lines.Add("");
        }
        else
        {
            // Locate the key lines inside the section. The section runs until the next header.
            var sectionEnd = lines.FindIndex(sectionStart + 1, l => l.TrimStart().StartsWith('['));
            if (sectionEnd < 0) sectionEnd = lines.Count;

            foreach (var (key, value) in Desired)
            {
                int keyLine = -1;
                for (int i = sectionStart + 1; i < sectionEnd; i++)
                {
                    // Only the first matching key in the section is updated; later duplicates are
                    // left as they are.
                    if (KeyOf(lines[i]).Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        keyLine = i;
                        break;
                    }
                }

                var rendered = $"{key} = {value}";

                if (keyLine < 0)
                {
                    // Append at the end of the section, before any trailing blank lines.
                    int insertAt = sectionEnd;
                    while (insertAt > sectionStart + 1 && string.IsNullOrWhiteSpace(lines[insertAt - 1])) insertAt--;
                    lines.Insert(insertAt, rendered);
                    // Keeps the end index valid for the keys still to be placed.
                    sectionEnd++;
                    changed.Add(key);
                }
                else if (lines[keyLine].Trim() != rendered)
                {
                    lines[keyLine] = rendered;
                    changed.Add(key);
                }
            }
        }

        if (changed.Count > 0 && !dryRun)
        {
            EnsureDirectory(iniPath);

            // No backup when the file did not exist; a backup made in the same second overwrites
            // the earlier one.
            if (File.Exists(iniPath) && backup)
            {
                backupPath = $"{iniPath}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
                File.Copy(iniPath, backupPath, overwrite: true);
            }

            File.WriteAllLines(iniPath, lines);
        }

        return changed;
    }

    private static void EnsureDirectory(string filePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    private static bool IsSectionHeader(string line, string name) =>
        line.Trim().Equals($"[{name}]", StringComparison.OrdinalIgnoreCase);

    /// <summary>The key of a `key = value` line, or empty for anything else (comment, blank).</summary>
    private static string KeyOf(string line)
    {
        var trimmed = line.TrimStart();
        // Lines starting with '#' or ';' are comments and never match a key.
        if (trimmed.Length == 0 || trimmed[0] is '#' or ';') return string.Empty;
        var eq = trimmed.IndexOf('=');
        return eq < 0 ? string.Empty : trimmed[..eq].Trim();
    }
}
