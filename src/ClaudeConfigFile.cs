using System;
using System.IO;

namespace PyRevitMcpConfigurator;

/// <summary>A Claude config file that exists, or could be created.</summary>
internal sealed record ClaudeConfigFile(string Path, ClaudeKind Kind, string Source)
{
    public bool Exists => File.Exists(Path);

    /// <summary>
    /// For example "C:\x\claude_desktop_config.json  (desktop, source)". The kind is lowercased.
    /// </summary>
    public override string ToString() => $"{Path}  ({Kind.ToString().ToLowerInvariant()}, {Source})";
}
