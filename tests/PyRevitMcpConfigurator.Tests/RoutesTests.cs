/*
 * Checks how the program edits the routes section of pyRevit_config.ini and how it probes loopback
 * port 48884. An existing section is rewritten in place with a .bak copy, a missing section is
 * appended, and a missing ini only gets a warning.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>pyRevit's Routes server: its section in pyRevit_config.ini and the probe on 48884.</summary>
public class RoutesTests
{
    private const string Ini = ".config/pyRevit/pyRevit_config.ini";

    /// <summary>
    /// Omits --no-routes so the routes step runs.
    /// </summary>
    private static string RunRoutes(ProgramRunner runner)
    {
        var mainPy = runner.Write("main.py", "");
        return runner.Run("", "--yes", "--main-py", mainPy, "--no-claude-cli").Output;
    }

    [Fact]
    public void TheRoutesSectionIsSetAndEveryOtherLineKept()
    {
        using var runner = new ProgramRunner();
        const string before = "[core]\n# a comment\nbincache = true\n\n[routes]\n; off for now\nactive = false\n\n[telemetry]\nstate = false\n";
        var ini = runner.Write(Ini, before);

        // Listening on loopback 48884 makes the probe find a server. Disposing the listener at the
        // end of the test frees the port again.
        using var listener = new TcpListener(IPAddress.Loopback, 48884);
        listener.Start();
        var output = RunRoutes(runner);

        Assert.Contains("a routes server is answering on 127.0.0.1:48884", output);
        // active changes from false to true in place, and server_host and server_port are inserted
        // right after it inside the section. The comment lines and the other sections stay exactly
        // as they were.
        Assert.Equal(
            "[core]\n# a comment\nbincache = true\n\n[routes]\n; off for now\nactive = true\n" +
            "server_host = \"127.0.0.1\"\nserver_port = 48884\n\n[telemetry]\nstate = false\n",
            File.ReadAllText(ini));
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(ini)!, "*.bak"));
        Assert.Equal(before, File.ReadAllText(backup));
    }

    [Fact]
    public void AMissingRoutesSectionIsAppended()
    {
        using var runner = new ProgramRunner();
        var ini = runner.Write(Ini, "[core]\nbincache = true\n");

        var output = RunRoutes(runner);

        Assert.Contains("nothing is listening on 127.0.0.1:48884", output);
        Assert.Equal("[core]\nbincache = true\n\n[routes]\nactive = true\nserver_host = \"127.0.0.1\"\nserver_port = 48884\n\n",
            File.ReadAllText(ini));
    }

    [Fact]
    public void WithoutAnIniOnlyAWarningIsGiven()
    {
        using var runner = new ProgramRunner();

        var output = RunRoutes(runner);

        Assert.Contains("pyRevit config not found at " + runner.In(Ini), output);
        // The program must not create the pyRevit folder when the ini is absent.
        Assert.False(Directory.Exists(runner.In(".config", "pyRevit")));
    }
}
