/*
 * Rewrites a JSON config so its mcpServers object holds exactly one entry under Options.ServerName
 * that runs mainPy through uv. Apply parses the file, dropping any comments, and removes every
 * entry recognised as a pyRevit server. It then inserts the new entry and, unless dry-running,
 * backs the file up and writes indented JSON. The returned ConfigResult says whether the file was
 * created, had entries replaced, or only gained the entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>Outcome of configuring one Claude config file.</summary>
internal sealed record ConfigResult(string Path, string Action, List<string> Removed, string? BackupPath);

/// <summary>Writes the Claude config for a given pyRevit MCP entry point.</summary>
internal static class ClaudeConfig
{
    /// <summary>
    /// Builds the <c>mcpServers</c> entry:
    /// <c>{ command: "uv", args: ["run","--with","mcp[cli]&lt;2","mcp","run", mainPy] }</c>.
    /// </summary>
    public static JsonObject BuildServerEntry(string mainPyPath) => new()
    {
        ["command"] = "uv",
        ["args"] = new JsonArray("run", "--with", "mcp[cli]<2", "mcp", "run", mainPyPath),
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        // MCP commands are often Windows paths - never escape them.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Property names stay case-sensitive, so only a key spelled exactly "mcpServers" is reused.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = false };
    /// <summary>
    /// Comments are skipped and trailing commas accepted so hand-edited files still parse, but
    /// comments are not written back.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static ConfigResult Apply(string path, string mainPyPath, bool dryRun, bool backup)
    {
        bool existed = File.Exists(path);

        JsonObject root;
        if (existed)
        {
            string text = File.ReadAllText(path);
            // An empty or whitespace-only file counts as an empty object; a root that is not an
            // object, such as an array, throws.
            root = string.IsNullOrWhiteSpace(text)
                ? new JsonObject()
                : JsonNode.Parse(text, NodeOptions, DocOptions) as JsonObject
                  ?? throw new InvalidDataException(path + " does not contain a JSON object at its root.");
        }
        else
        {
            root = [];
        }

        // A missing mcpServers, or one that is not an object, is replaced by a new empty object.
        if (root["mcpServers"] is not JsonObject servers)
        {
            servers = [];
            root["mcpServers"] = servers;
        }

        // Match by name keyword then by content, so renamed entries are still found.
        var removed = servers
            .Where(kv => IsPyRevitServer(kv.Key, kv.Value))
            .Select(kv => kv.Key)
            .ToList();

        // Names are collected first because removing from the object while enumerating it would
        // throw.
        foreach (string name in removed)
        {
            servers.Remove(name);
        }

        servers[Options.ServerName] = BuildServerEntry(mainPyPath);

        string? backupPath = null;
        if (!dryRun)
        {
            EnsureDirectory(path);
            // The backup name carries a timestamp to the second, so two runs in the same second
            // overwrite one backup.
            if (existed && backup)
            {
                backupPath = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
                File.Copy(path, backupPath, overwrite: true);
            }

            File.WriteAllText(path, root.ToJsonString(WriteOptions) + Environment.NewLine);
        }

        // A new file is "created"; an existing one is "replaced" when any entry matched, including
        // an old entry under the target name, otherwise "added".
        string action = !existed ? "created" : removed.Count > 0 ? "replaced" : "added";
        return new ConfigResult(path, action, removed, backupPath);
    }

    private static void EnsureDirectory(string filePath)
    {
        // GetFullPath resolves a bare file name against the current directory, so a directory is
        // still found to create.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static bool IsPyRevitServer(string key, JsonNode? value)
    {
        if (key.Equals(Options.ServerName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (key.Contains("pyrevit", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // JSON escapes each backslash as two, so the pattern matches a single backslash in the
        // stored path, as in "…\pyRevit\Extensions\…".
        string serialized = value?.ToJsonString() ?? string.Empty;
        return serialized.Contains("mcp-server-for-revit-python", StringComparison.OrdinalIgnoreCase)
               || serialized.Contains(@"pyRevit\\Extensions", StringComparison.OrdinalIgnoreCase);
    }
}
