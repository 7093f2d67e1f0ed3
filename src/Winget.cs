/*
 * Wraps the winget command-line tool. IsAvailable probes it with --version, and Install runs a
 * non-interactive, exact-id install whose output the user sees. An already-installed exit code
 * counts as success, and success refreshes the process PATH so the new tool is found at once.
 */
namespace PyRevitMcpConfigurator;

/// <summary>
/// Windows Package Manager.
/// </summary>
internal static class Winget
{
    /// <summary>APPINSTALLER_CLI_ERROR_PACKAGE_ALREADY_INSTALLED.</summary>
    private const int AlreadyInstalled = -1978335189; // 0x8A15002B

    public static bool IsAvailable
    {
        get
        {
            return Shell.Exists("winget", out _, "--version");
        }
    }

    public static bool Install(string packageId, out string? error)
    {
        error = null;

        // A false return means the process never started, as opposed to a nonzero exit code.
        if (!Shell.TryRunVisible("winget", [
                "install",
                "--id", packageId,
                "-e",
                "--accept-package-agreements",
                "--accept-source-agreements",
                "--disable-interactivity"]
            , out int exit))
        {
            error = "winget is not available.";
            return false;
        }

        if (exit == AlreadyInstalled || exit == 0)
        {
            UvInstaller.RefreshPath();
            return true;
        }

        error = $"winget exited with code {exit}.";
        return false;
    }
}
