namespace PyRevitMcpConfigurator;

/// <summary>
/// Reinstalls the exact Python uv runs the MCP server under, by delegating to uv.
/// </summary>
internal static class PythonInstaller
{
    /// <summary>
    /// uv installs this exact version; changing it changes what the reinstall and the hint both
    /// name.
    /// </summary>
    public const string Version = "3.14.7";

    public static string ManualHint => $"Run it yourself with:  uv python install {Version} --reinstall";

    public static bool Reinstall(out string? error)
    {
        // Output is shown live because a Python download can take a while.
        if (!Shell.TryRunVisible("uv", new[] { "python", "install", Version, "--reinstall" }, out var exitCode))
        {
            error = "Could not start uv.";
            return false;
        }

        if (exitCode != 0)
        {
            error = $"`uv python install {Version} --reinstall` exited with code {exitCode}.";
            return false;
        }

        error = null;
        return true;
    }
}
