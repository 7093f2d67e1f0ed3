/*
 * Checks how the program finds Claude config files and rewrites their mcpServers node. Each test
 * seeds files under the runner's temporary HOME, runs the program, and compares the resulting
 * JSON, the exit code, the printed lines and any .bak file. The Entry helper and DesktopConfig are
 * also used by the other test classes to read back the written server.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Finding the Claude configs (--where) and writing "Revit Connector" into them.</summary>
public class ClaudeConfigTests
{
    /// <summary>
    /// The path, relative to HOME, where these tests expect the program to find the desktop config
    /// by default; other classes turn it into a full path with runner.In.
    /// </summary>
    internal const string DesktopConfig = ".config/Claude/claude_desktop_config.json";

    /// <summary>
    /// One unrelated server and two that run a main.py. The raw string keeps the doubled
    /// backslashes as written, so the Windows path in revit-fork is valid JSON that decodes to
    /// single backslashes.
    /// </summary>
    private const string StaleConfig = """
        {"mcpServers": {
          "other": {"command": "node", "args": ["server.js"]},
          "pyrevit-old": {"command": "uv", "args": ["run", "old/main.py"]},
          "revit-fork": {"command": "uv", "args": ["run", "C:\\Users\\a\\AppData\\Roaming\\pyRevit\\Extensions\\fork.extension\\main.py"]}
        }}
        """;

    /// <summary>The "Revit Connector" entry's command and args, joined by spaces.</summary>
    internal static string Entry(string configPath)
    {
        // A missing "Revit Connector" entry leaves entry null, and the next indexer then throws,
        // failing the test. For command "uv" and args ["run","--with","mcp[cli]<2","mcp","run",p]
        // the result is "uv run --with mcp[cli]<2 mcp run p".
        var entry = JsonNode.Parse(File.ReadAllText(configPath))!["mcpServers"]!["Revit Connector"]!;
        return entry["command"] + " " + string.Join(' ', entry["args"]!.AsArray());
    }

    [Fact]
    public void WhereListsEachConfigWithItsKindSourceAndStatus()
    {
        using var runner = new ProgramRunner();
        var desktop = runner.Write(DesktopConfig, """{"mcpServers": {"Revit Connector": {}}}""");
        var local = runner.Write(".local/share/Claude/claude_desktop_config.json", "{}");
        var code = runner.Write("pinned/.claude.json", """{"mcpServers": {}}""");
        // Pointing CLAUDE_CONFIG_DIR at pinned makes the program report pinned/.claude.json as a
        // code config with that variable as its source.
        runner.Environment["CLAUDE_CONFIG_DIR"] = runner.In("pinned");

        var (exitCode, output) = runner.Run("", "--where");

        Assert.Equal(0, exitCode);
        var lines = output.Split('\n').Select(l => l.TrimEnd()).ToList();
        void AssertListed(string line, string status)
        {
            // Each listed path is followed by its status on the next line, so the helper finds the
            // path line by its suffix and checks the line after it.
            var at = lines.FindIndex(l => l.EndsWith(line));
            Assert.True(at >= 0, line + " is not listed in:\n" + output);
            Assert.EndsWith(status, lines[at + 1]);
        }
        AssertListed($"{code}  (code, CLAUDE_CONFIG_DIR)", "has an mcpServers node, no pyRevit entry");
        AssertListed($"{desktop}  (desktop, %APPDATA%)", "already has a pyRevit MCP entry");
        AssertListed($"{local}  (desktop, %LOCALAPPDATA%)", "no mcpServers node yet");
        Assert.Contains("Claude Desktop processes", output);
    }

    [Fact]
    public void ARunReplacesStaleServersKeepsOthersAndBacksUp()
    {
        using var runner = new ProgramRunner();
        var config = runner.Write(DesktopConfig, StaleConfig);
        var mainPy = runner.Write("main.py", "");

        var (exitCode, output) = runner.Run("", "--yes", "--main-py", mainPy, "--no-routes", "--no-claude-cli");

        // Exit code 2 comes with a [warn] line, unlike the 1 that other tests expect for errors.
        Assert.Equal(2, exitCode);
        Assert.Contains("[warn] ", output);
        var servers = JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]!.AsObject();
        // Order matters: "other" is kept first, the new entry follows it, and both servers that
        // ran a main.py are removed.
        Assert.Equal(["other", "Revit Connector"], servers.Select(kv => kv.Key));
        Assert.Equal($"uv run --with mcp[cli]<2 mcp run {mainPy}", Entry(config));
        // Exactly one .bak file must sit beside the config, and it must hold the original text
        // unchanged.
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(config)!, "*.bak"));
        Assert.Equal(StaleConfig, File.ReadAllText(backup));
    }

    [Fact]
    public void ADryRunAndACancelledRunLeaveTheConfigAsItWas()
    {
        using var runner = new ProgramRunner();
        var config = runner.Write(DesktopConfig, StaleConfig);
        var mainPy = runner.Write("main.py", "");

        var (dryExit, _) = runner.Run("", "--yes", "--dry-run", "--main-py", mainPy, "--no-routes", "--no-claude-cli");
        var (_, cancelled) = runner.Run("n\n", "--main-py", mainPy, "--no-routes", "--no-claude-cli");

        // The dry run must not end with the error code 1; other codes are accepted here.
        Assert.NotEqual(1, dryExit);
        Assert.Contains("Write these changes? [y/N] Cancelled.", cancelled);
        Assert.Equal(StaleConfig, File.ReadAllText(config));
        // Only the config itself may remain in its folder, which shows that neither run left a
        // backup.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(config)!));
    }

    [Fact]
    public void AGivenConfigPathIsCreated()
    {
        using var runner = new ProgramRunner();
        var mainPy = runner.Write("main.py", "");
        // The folder "elsewhere" does not exist yet, so the program must create it along with the
        // file.
        var config = runner.In("elsewhere", "claude.json");

        var (_, output) = runner.Run("", "--yes", "--config", config, "--main-py", mainPy, "--no-routes");

        Assert.Contains($"created \"Revit Connector\" in {config}", output);
        Assert.Equal($"uv run --with mcp[cli]<2 mcp run {mainPy}", Entry(config));
        Assert.False(File.Exists(runner.In(DesktopConfig)));
    }

    [Fact]
    public void TargetCodeWithNoConfigCreatesTheDefaultCodeConfig()
    {
        using var runner = new ProgramRunner();
        var mainPy = runner.Write("main.py", "");

        runner.Run("", "--yes", "--target", "code", "--main-py", mainPy, "--no-routes", "--no-claude-cli");

        Assert.Equal($"uv run --with mcp[cli]<2 mcp run {mainPy}", Entry(runner.In(".claude.json")));
        Assert.False(File.Exists(runner.In(DesktopConfig)));
    }
}
