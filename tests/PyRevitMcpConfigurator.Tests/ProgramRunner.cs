using System.Diagnostics;

// Every test starts real processes (Claude Desktop stand-ins, a listener on the Routes port) that
// the other tests' runs would see, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PyRevitMcpConfigurator.Tests;

/// <summary>
/// Starts the built program as a child process with a temporary HOME of its own, the way a user
/// starts it, and deletes that HOME afterwards.
/// </summary>
internal sealed class ProgramRunner : IDisposable
{
    /// <summary>The program's apphost, copied beside the tests by the project reference.</summary>
    public static readonly string Program = Path.Combine(AppContext.BaseDirectory, "pyrevit-mcp-setup");

    /// <summary>The checkout's stubs/ folder, found by walking up from the test binaries.</summary>
    public static readonly string Stubs = FindStubs();

    public string Home { get; } = Directory.CreateTempSubdirectory("pyrevit-mcp-home-").FullName;

    /// <summary>Variables set for the child; a null value removes the variable.</summary>
    public Dictionary<string, string?> Environment { get; } = new()
    {
        ["PATH"] = "/usr/bin:/bin",
        ["XDG_CONFIG_HOME"] = null,
        ["XDG_DATA_HOME"] = null,
        ["CLAUDE_CONFIG_DIR"] = null,
        ["CLAUDE_PID"] = null,
    };

    public ProgramRunner()
    {
        // Windows always has %APPDATA%; without ~/.config .NET returns an empty folder name.
        Directory.CreateDirectory(In(".config"));
        Environment["HOME"] = Home;
    }

    /// <summary>A path under the temporary HOME.</summary>
    public string In(params string[] parts) => Path.Combine([Home, .. parts]);

    /// <summary>Writes a file under HOME, creating its folder, and returns its full path.</summary>
    public string Write(string relativePath, string text)
    {
        var path = In(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs the program with stdin redirected (fed <paramref name="input"/>).</summary>
    public (int ExitCode, string Output) Run(string input, params string[] args) =>
        Start(Program, args, input);

    /// <summary>Runs any command with the same environment.</summary>
    public (int ExitCode, string Output) Start(string file, IEnumerable<string> args, string input = "")
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in Environment)
        {
            if (value is null) start.Environment.Remove(name);
            else start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(180_000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{file} {string.Join(' ', args)} did not finish");
        }
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    public void Dispose() => Directory.Delete(Home, recursive: true);

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (Directory.Exists(stubs)) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
