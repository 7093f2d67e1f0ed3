/*
 * Runs the program against pyRevit extension folders under the temporary HOME. An existing
 * extension that holds main.py is picked up. A missing one is cloned from a local git repository
 * and later updated. A given main.py that does not exist ends in an error.
 */
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Finding, cloning and updating the extension's main.py.</summary>
public class ExtensionTests
{
    private const string RepositoryUrl = "https://github.com/mcp-servers-for-revit/mcp-server-for-revit-python";

    [Fact]
    public void AnInstalledForkIsFoundAndUsed()
    {
        using var runner = new ProgramRunner();
        var mainPy = runner.Write(".config/pyRevit/Extensions/my-revit-mcp.extension/main.py", "");

        var (_, output) = runner.Run("", "--yes", "--no-routes", "--no-claude-cli");

        Assert.Contains($"found ({mainPy})", output);
        Assert.EndsWith(" " + mainPy, ClaudeConfigTests.Entry(runner.In(ClaudeConfigTests.DesktopConfig)));
    }

    [Fact]
    public void AMissingExtensionIsClonedAndThenUpdated()
    {
        using var runner = new ProgramRunner();
        // A small local repository stands in for the public one, through git's own insteadOf.
        var repo = runner.In("origin");
        runner.Write("origin/main.py", "print('revit')\n");
        foreach (var args in new[] { ["init", "-q", repo], new[] { "-C", repo, "add", "main.py" },
                     ["-C", repo, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "main.py"] })
            Assert.Equal(0, runner.Start("git", args).ExitCode);
        runner.Environment["GIT_CONFIG_COUNT"] = "1";
        runner.Environment["GIT_CONFIG_KEY_0"] = $"url.file://{repo}.insteadOf";
        runner.Environment["GIT_CONFIG_VALUE_0"] = RepositoryUrl;
        var cloned = runner.In(".config/pyRevit/Extensions/mcp-server-for-revit-python.extension/main.py");
        // The first run has no git on PATH, only the stand-ins and the tools they use, so winget
        // installs Git before the clone.
        var tools = Directory.CreateDirectory(runner.In("tools")).FullName;
        // The symlinks give the scripts in stubs/ the shell and file tools they call, while
        // keeping git itself off PATH.
        foreach (var tool in new[] { "bash", "sh", "dirname", "readlink", "cp", "mkdir", "cat", "tr", "ln" })
            File.CreateSymbolicLink(Path.Combine(tools, tool), "/usr/bin/" + tool);
        // .local/bin is placed before tools, so the git that the install step puts there is on
        // PATH for the clone in the same run.
        runner.Environment["PATH"] = $"{ProgramRunner.Stubs}:{runner.In(".local/bin")}:{tools}";

        var (_, installed) = runner.Run("", "--yes", "--install-extension", "--no-install-uv", "--no-routes", "--no-claude-cli");
        // The second run uses the system PATH, so it runs the system git rather than the one the
        // first run installed.
        runner.Environment["PATH"] = "/usr/bin:/bin";
        var (_, updated) = runner.Run("", "--yes", "--update-extension", "--no-routes", "--no-claude-cli");

        Assert.Contains("Git is missing and is needed for that", installed);
        Assert.True(File.Exists(runner.In(".local/bin/git")));
        Assert.Contains($"installed ({cloned})", installed);
        Assert.Equal("print('revit')\n", File.ReadAllText(cloned));
        // "found" rather than "installed" shows the second run reused the clone, and "up to date"
        // shows the update step had nothing new to fetch.
        Assert.Contains($"found ({cloned})", updated);
        Assert.Contains("[ok]   up to date", updated);
        Assert.EndsWith(" " + cloned, ClaudeConfigTests.Entry(runner.In(ClaudeConfigTests.DesktopConfig)));
    }

    [Fact]
    public void AGivenMainPyThatDoesNotExistIsAnError()
    {
        using var runner = new ProgramRunner();
        var missing = runner.In("nowhere", "main.py");

        var (exitCode, output) = runner.Run("", "--yes", "--main-py", missing);

        Assert.Equal(1, exitCode);
        Assert.Contains("ERROR: No main.py at " + missing, output);
    }
}
