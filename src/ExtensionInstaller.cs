using System.IO;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Installs the pyRevit Revit Connector extension by cloning it into pyRevit's own discovery
/// folder.
///
/// pyRevit scans %APPDATA%\pyRevit\Extensions for *.extension folders, so a clone there is the
/// same thing as installing from the pyRevit Extensions dialog.
/// </summary>
internal static class ExtensionInstaller
{
    public const string RepositoryUrl = "https://github.com/mcp-servers-for-revit/mcp-server-for-revit-python";
    public const string FolderName = "mcp-server-for-revit-python.extension";

    public static string DefaultPath => Path.Combine(PyRevitLocator.AppDataRoot, "Extensions", FolderName);

    public static bool IsGitInstalled(out string? version) => Shell.Exists("git", out version);

    /// <summary>
    /// Clones the extension into <paramref name="destination"/>.
    ///
    /// Output is left visible on purpose: a clone can take a few seconds and a frozen-looking
    /// step is the thing this tool exists to prevent.
    /// </summary>
    public static bool Clone(string destination, out string? mainPy, out string? error)
    {
        mainPy = null;

        // An existing but empty folder is accepted, which git clone allows.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
        {
            error = $"{destination} already exists and is not empty.";
            return false;
        }

        // Only the parent is created; git clone creates the destination itself.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // --depth 1 fetches only the latest commit, enough to run the extension.
        if (!Shell.TryRunVisible("git", new[] { "clone", "--depth", "1", RepositoryUrl, destination }, out var exitCode))
        {
            error = "git is not available.";
            return false;
        }
        if (exitCode != 0)
        {
            error = $"git clone exited with code {exitCode}.";
            return false;
        }

        mainPy = Path.Combine(destination, "main.py");
        if (!File.Exists(mainPy))
        {
            error = $"The clone succeeded but there is no main.py in {destination}.";
            // Reset so a caller never receives a path that does not exist.
            mainPy = null;
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Pulls the latest commit into an existing clone.
    ///
    /// A copy that is not a git checkout is refused rather than updated - pyRevit's own
    /// Extensions dialog is the right tool for that case.
    /// </summary>
    public static bool Update(string extensionDir, out string? error)
    {
        error = null;

        if (!Directory.Exists(Path.Combine(extensionDir, ".git")))
        {
            error = "not a git clone - update it from the pyRevit Extensions dialog instead.";
            return false;
        }

        // --ff-only refuses to merge, so a clone with local commits fails here instead of gaining
        // a merge commit.
        if (!Shell.TryRun("git", new[] { "-C", extensionDir, "pull", "--ff-only" }, out var exitCode, out var output, 120_000))
        {
            error = "git is not available.";
            return false;
        }
        if (exitCode != 0)
        {
            // Only the first line of git's combined output is shown to keep the message short.
            error = $"git pull exited with code {exitCode}: {output.Split('\n')[0].Trim()}";
            return false;
        }

        Ui.Info(output.Split('\n')[0].Trim());
        return true;
    }
}
