/*
 * Runs the program with the scripts in stubs/ first on PATH and ~/.local/bin after them.
 * Installers therefore resolve to those scripts, and what they install is found later in the same
 * run.
 */
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>Installing uv and pyRevit, and reinstalling Python, through the stand-ins in stubs/.</summary>
public class PrerequisiteTests
{
    private static ProgramRunner WithStubs()
    {
        var runner = new ProgramRunner();
        runner.Environment["PATH"] = $"{ProgramRunner.Stubs}:{runner.In(".local", "bin")}:/usr/bin:/bin";
        return runner;
    }

    [Fact]
    public void MissingUvAndPyRevitAreInstalledAndPythonReinstalled()
    {
        using var runner = WithStubs();
        var mainPy = runner.Write("main.py", "");

        var (_, output) = runner.Run("", "--yes", "--main-py", mainPy, "--no-routes", "--no-claude-cli", "--reinstall-python");

        Assert.Contains("[ok]   installed (uv ", output);
        // The uv installer must have left an executable at ~/.local/bin/uv, where the PATH set by
        // WithStubs can reach it.
        Assert.True(File.Exists(runner.In(".local", "bin", "uv")));
        Assert.Contains("[ok]   installed - it takes effect the next time Revit starts", output);
        Assert.Contains("[ok]   reinstalled (3.14.7)", output);
    }

    [Fact]
    public void WithoutUvThePythonStepIsSkipped()
    {
        using var runner = WithStubs();
        var mainPy = runner.Write("main.py", "");

        var (exitCode, output) = runner.Run("", "--yes", "--no-install-uv", "--main-py", mainPy, "--no-routes", "--no-claude-cli");

        // With uv refused, the run finishes with code 2 and a warning, and the Python step is
        // skipped rather than failing.
        Assert.Equal(2, exitCode);
        Assert.Contains("[warn] uv is missing", output);
        Assert.Contains("skipped - uv is not available", output);
    }
}
