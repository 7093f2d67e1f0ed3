/*
 * Runs the program with a real claude CLI on PATH against a .claude.json that already holds an old
 * pyRevit server. It then checks that, when the CLI declines the name, the program edits the file
 * itself.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Claude Code through the real claude CLI (npm @anthropic-ai/claude-code).</summary>
public class ClaudeCodeCliTests
{
    [Fact]
    public void WhenTheCliDeclinesTheNameClaudeJsonIsWrittenDirectly()
    {
        using var runner = new ProgramRunner();
        // Picks the first PATH folder that holds a file named claude. Empty PATH entries are
        // skipped so that Path.Combine never gives a bare relative "claude", which would be looked
        // up in the working folder.
        var cliDir = (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .FirstOrDefault(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, "claude")));
        Assert.True(cliDir != null, "the claude CLI is not on PATH (npm install -g @anthropic-ai/claude-code@2.1.328)");
        runner.Environment["PATH"] = cliDir + ":/usr/bin:/bin";
        var config = runner.Write(".claude.json", """
            {"mcpServers": {"pyrevit-old": {"command": "uv", "args": ["run", "old/main.py"]}}}
            """);
        var mainPy = runner.Write("main.py", "");

        var (_, output) = runner.Run("", "--yes", "--main-py", mainPy, "--no-routes");

        Assert.Contains("    Claude Code, via `claude mcp add-json ... -s user`", output);
        Assert.Contains("the claude CLI declined", output);
        // The stale pyrevit-old entry must be gone and the new entry must name mainPy. This shows
        // the direct write happened after the CLI refused.
        var servers = JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]!.AsObject();
        Assert.False(servers.ContainsKey("pyrevit-old"));
        Assert.Equal($"uv run --with mcp[cli]<2 mcp run {mainPy}", ClaudeConfigTests.Entry(config));
    }
}
