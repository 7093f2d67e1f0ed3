/*
 * Starts a long-running shell process with --user-data-dir on its command line, then runs the
 * program three times against it. The first run names that process in CLAUDE_PID and must report
 * Claude as not running. The --where run must list its config folder and pid. The last run must
 * kill the process and launch the app script, which leaves a marker file.
 */
using System.Diagnostics;
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>
/// A running Claude Desktop: listed by --where and restarted. Its stand-in is a copy of /bin/sh
/// named claude in a folder named \AnthropicClaude\, and the app it restarts is a script that
/// leaves a marker file.
/// </summary>
public class ClaudeDesktopTests
{
    [Fact]
    public void ARunningClaudeDesktopIsListedAndRestarted()
    {
        using var runner = new ProgramRunner();
        runner.Environment["PATH"] = $"{ProgramRunner.Stubs}:/usr/bin:/bin";
        var mainPy = runner.Write("main.py", "");
        var userData = runner.Write("user-data/claude_desktop_config.json", "{}");
        var marker = runner.In("restarted");
        var app = runner.Write(".local/share/AnthropicClaude/app-1.0/claude.exe", $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // On Unix the backslashes are ordinary characters, so this is one folder whose name
        // contains them, giving the executable path a Windows-style segment.
        var exe = runner.In(@"\AnthropicClaude\", "claude");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy("/bin/sh", exe);
        // sh -c runs an endless sleep loop. The x fills $0, so --user-data-dir is just a trailing
        // argument that the program can read from the command line.
        var start = new ProcessStartInfo(exe) { ArgumentList = { "-c", "while :; do sleep 1; done", "x",
            "--user-data-dir=" + Path.GetDirectoryName(userData) } };
        using var claude = Process.Start(start)!;
        try
        {
            // With CLAUDE_PID naming this very process, the first run must report it as not
            // running and leave it alive for the --where run.
            runner.Environment["CLAUDE_PID"] = claude.Id.ToString();
            var (_, protectedRun) = runner.Run("", "--yes", "--restart-claude", "--main-py", mainPy, "--no-routes", "--no-claude-cli");
            runner.Environment["CLAUDE_PID"] = null;
            var (_, where) = runner.Run("", "--where");
            var (_, restart) = runner.Run("", "--yes", "--restart-claude", "--main-py", mainPy, "--no-routes", "--no-claude-cli");

            Assert.Contains("[info] not running", protectedRun);
            Assert.Contains($"{userData}  (desktop, running app)", where);
            Assert.Contains($"Claude Desktop processes (what a restart would close)\n  [ok]   pid {claude.Id}  {exe}", where);
            Assert.Contains("[ok]   restarted", restart);
            Assert.True(claude.HasExited);
            Assert.True(File.Exists(marker));
        }
        finally
        {
            // Kills the loop if an assertion or run failed before the restart ended it.
            if (!claude.HasExited) claude.Kill();
        }
    }
}
