using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Auto mode and the closing check, which only run at a terminal (a pty from script).</summary>
public class AutoModeTests
{
    [Fact]
    public void AtATerminalAutoModeIsOfferedAndTheLoadIsConfirmed()
    {
        using var runner = new ProgramRunner();
        var mainPy = runner.Write("main.py", "");

        var (_, output) = runner.Start("script", ["-qec",
            $"{ProgramRunner.Program} --main-py {mainPy} --no-routes --no-claude-cli", "/dev/null"], "y\ny\n");

        Assert.Contains("auto mode on", output);
        Assert.Contains("confirmed.", output);
        Assert.EndsWith(" " + mainPy, ClaudeConfigTests.Entry(runner.In(ClaudeConfigTests.DesktopConfig)));
    }
}
