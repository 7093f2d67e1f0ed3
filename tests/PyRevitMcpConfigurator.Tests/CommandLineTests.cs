/*
 * Runs the program with --help, --version and invalid options, and checks only exit codes and the
 * shape of the output.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Help, version and the options the program refuses.</summary>
public class CommandLineTests
{
    [Fact]
    public void HelpPrintsTheUsageAndEveryOptionalStep()
    {
        using var runner = new ProgramRunner();
        var (exitCode, output) = runner.Run("", "--help");

        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: pyrevit-mcp-setup [options]", output);
        // Each step must appear on a line that starts with two spaces and --name, followed by
        // spaces and its default in brackets (on, off or ask). (?m) makes ^ match at the start of
        // every line.
        foreach (var step in new[] { "install-uv", "install-git", "install-pyrevit", "install-extension",
                     "update-extension", "routes", "backup", "reinstall-python", "restart-claude",
                     "claude-cli", "verify", "auto" })
            Assert.Matches($@"(?m)^  --{Regex.Escape(step)} +\[(on|off|ask)\] ", output);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--target", "bogus")]
    public void ABadOptionEndsWithAnError(params string[] args)
    {
        using var runner = new ProgramRunner();
        var (exitCode, output) = runner.Run("", args);

        // Both an unknown flag and an unknown --target value must fail with code 1.
        Assert.Equal(1, exitCode);
        Assert.Contains("ERROR: ", output);
    }

    [Fact]
    public void VersionPrintsTheNameAndAVersionWithoutSuffix()
    {
        using var runner = new ProgramRunner();
        var (exitCode, output) = runner.Run("", "--version");

        Assert.Equal(0, exitCode);
        // The whole output must be the name and a dotted numeric version, so a suffix such as
        // -beta or +hash fails the match.
        Assert.Matches(@"^pyrevit-mcp-setup \d+(\.\d+)+\s*$", output);
    }
}
