/*
 * Parses the command line into an Options object and prints usage. Parse walks args once, setting
 * fixed switches directly and recording any --step or --no-step in _forced. The indexer later
 * answers each step's setting from _forced first and from the Steps table second. Later arguments
 * overwrite earlier ones, so order matters: --all --no-backup keeps backup off, while --no-backup
 * --all turns it back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Command-line switches.
///
/// Every repair step is also individually switchable, so the tool can be run unattended
/// (`--yes`) or can do exactly one thing (`--install-git --yes`) without editing it.
/// </summary>
internal sealed class Options
{
    public const string ServerName = "Revit Connector";

    /// <summary>An explicit config file to configure, overriding discovery.</summary>
    public string? ConfigPath { get; private set; }

    /// <summary>Which Claude config(s) to touch: auto, desktop, code, or both.</summary>
    public string Target { get; private set; } = "auto";

    public string? MainPyPath { get; private set; }
    public bool DryRun { get; private set; }
    public bool AssumeYes { get; private set; }
    public bool ShowHelp { get; private set; }
    public bool ShowWhere { get; private set; }
    public bool ShowVersion { get; private set; }

    /// <summary>
    /// Only steps named on the command line appear here, with true or false forcing them; an absent
    /// step falls back to its Steps default. The indexer finds that default with First, so it must
    /// only be asked for a listed key.
    /// </summary>
    private readonly Dictionary<string, bool> _forced = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each step's setting: forced on or off, else the step's default (null = ask).</summary>
    public bool? this[string step] => _forced.TryGetValue(step, out var forced)
        ? forced
        : Steps.First(s => s.Key == step).Default;

    /// <summary>Every optional step with its default; null means the step may prompt.</summary>
    static readonly (string Key, bool? Default, string Description)[] Steps =
    {
        ("install-uv", null, "Install the uv package manager if it is missing."),
        ("install-git", null, "Install Git (via winget) if it is missing."),
        ("install-pyrevit", null, "Install pyRevit (via winget) if it is missing."),
        ("install-extension", null, "Clone the mcp-server-for-revit-python extension if it is missing."),
        ("update-extension", null, "git pull an already installed extension."),
        ("routes", true, "Enable the pyRevit Routes server in pyRevit_config.ini."),
        ("backup", true, "Write a timestamped .bak before changing a file."),
        ("reinstall-python", null, "Reinstall the Python uv runs the server with (uv python install --reinstall)."),
        ("restart-claude", null, "Restart Claude Desktop so it reloads the config."),
        ("claude-cli", true, "Let the claude CLI configure Claude Code when it is on PATH."),
        ("verify", true, "Ask at the end whether Claude picked the server up."),
        ("auto", null, "Offer auto mode up front: say yes once, and every step is accepted."),
    };

    public static Options Parse(string[] args)
    {
        var options = new Options();

        // Next also advances i when a switch takes a value, so the value is consumed and never
        // parsed as a switch itself.
        for (int i = 0; i < args.Length; i++)
        {
            // Lowercasing makes every switch case-insensitive, while Next reads values from the
            // untouched args, so paths keep their case.
            var arg = args[i].ToLowerInvariant();
            switch (arg)
            {
                case "-h" or "--help":
                    options.ShowHelp = true;
                    break;

                case "--config":
                    options.ConfigPath = Next(args, ref i, "--config");
                    // A later --target replaces custom, so --config a.json --target code ends with
                    // Target set to code.
                    options.Target = "custom";
                    break;

                case "--main-py":
                    options.MainPyPath = Next(args, ref i, "--main-py");
                    break;

                case "--target":
                    options.Target = Next(args, ref i, "--target").ToLowerInvariant();
                    // The value is lowercased first, so CODE is accepted as code; anything outside
                    // the four names stops parsing with an ArgumentException.
                    if (options.Target is not ("desktop" or "code" or "both" or "auto"))
                        throw new ArgumentException("--target must be one of: desktop, code, both, auto");
                    break;

                case "--dry-run":
                    options.DryRun = true;
                    break;

                case "--where":
                    options.ShowWhere = true;
                    break;

                case "-v" or "--version":
                    options.ShowVersion = true;
                    break;

                case "-y" or "--yes":
                    options.AssumeYes = true;
                    break;

                case "--all":
                    // Every step, auto included, is forced on; a later --no-step still overrides
                    // its own entry.
                    foreach (var entry in Steps)
                        options._forced[entry.Key] = true;
                    options.AssumeYes = true;
                    break;

                default:
                    // For example, --no-backup gives negate true and step backup, stored as false;
                    // --routes has its leading dashes trimmed to routes and is stored as true.
                    var negate = arg.StartsWith("--no-", StringComparison.Ordinal);
                    // TrimStart removes any number of dashes, including none, so a bare routes is
                    // also accepted.
                    var step = negate ? arg[5..] : arg.TrimStart('-');
                    if (Steps.Any(s => s.Key == step))
                    {
                        options._forced[step] = !negate;
                        break;
                    }

                    // The message quotes args[i] rather than arg, so the user sees their own
                    // spelling.
                    throw new ArgumentException($"Unknown argument: {args[i]}");
            }
        }

        return options;
    }

    private static string Next(string[] args, ref int i, string flag)
    {
        // A value switch given as the last argument has nothing after it, so it fails here instead
        // of reading past the array.
        if (i + 1 >= args.Length) throw new ArgumentException($"{flag} requires a value");
        return args[++i];
    }

    public static void PrintHelp()
    {
        // The string is both verbatim and interpolated, so its line breaks are printed exactly as
        // written.
        Console.WriteLine($@"pyrevit-mcp-setup - sets up the pyRevit MCP server for Claude.

Usage: pyrevit-mcp-setup [options]

Run it with no options and it first offers auto mode - one yes instead of a
yes per step. Either way it checks every prerequisite, fixes what is missing,
writes the config, and asks at the end whether Claude picked the server up.

  --target <t>      auto (default) | desktop | code | both
                    auto configures every Claude config it can find;
                    desktop / code narrow that to one kind of install.
  --config <path>   Configure this specific json file instead.
  --main-py <path>  Path to the extension's main.py (default: auto-detect).
  --dry-run         Report what would happen; change nothing.
  --auto            Turn auto mode on without asking (--no-auto never offers it).
  --where           List every Claude config file found, then exit.
  -y, --yes         Accept every offer without asking.
  --all             Same as --yes, and force every optional step on.
  -h, --help        Show this help.
  -v, --version     Show the version.

Optional steps - use --<step> to force on, --no-<step> to skip:");

        foreach (var (key, defaultState, description) in Steps)
        {
            // A null default maps to ask because those steps may prompt at run time.
            var state = defaultState switch { true => "on", false => "off", null => "ask" };
            // The -18 alignment left-justifies each key in an 18-character field, so the default
            // column lines up.
            Console.WriteLine($"  --{key,-18}[{state}] {description}");
        }

        Console.WriteLine();
        Console.WriteLine("Exit codes: 0 = done, 1 = error, 2 = done with warnings.");
    }
}
