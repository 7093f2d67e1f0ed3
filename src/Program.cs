/*
 * Runs a console setup that checks and optionally installs what a Revit MCP server needs, then
 * writes a "Revit Connector" server entry into the Claude config files and enables pyRevit's
 * routes server. Main drives a fixed sequence: parse options, optionally switch on auto mode,
 * check uv, pyRevit and the extension, resolve the config targets, print the plan and confirm,
 * write, then restart Claude and ask the user to verify. Problems that should not stop the run go
 * into one warnings list that the helpers share, and it is printed at the end. The exit code is 0
 * on a clean run, 2 with warnings and 1 when an exception ends the run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace PyRevitMcpConfigurator {
    static class Program {
        static int Main(string[] args) {
            try {
                var options = Options.Parse(args);
                // Help and version return before the header is printed or Ui.AssumeYes is set.
                if (options.ShowHelp) {
                    Options.PrintHelp();
                    return 0;
                }
                if (options.ShowVersion) {
                    Console.WriteLine("pyrevit-mcp-setup " + Ui.Version);
                    return 0;
                }

                // This is set before ResolveAuto runs, so --yes already answers every later
                // prompt. ResolveAuto can only switch it on, never off.
                Ui.AssumeYes = options.AssumeYes;
                Ui.Header("pyRevit MCP -> Claude configurator  v" + Ui.Version);

                // --where only reports. It returns before auto mode or any offer, so nothing is
                // installed or written.
                if (options.ShowWhere) {
                    ListConfigs();
                    return 0;
                }
                if (options.DryRun) {
                    Ui.Info("dry run: nothing will be installed or written.");
                }

                // Every entry added here turns the final exit code into 2.
                var warnings = new List<string>();

                // auto mode first, so every Ui.Confirm / Offer below answers
                // itself. One consent, and then it is genuinely unattended.
                var auto = ResolveAuto(options);

                // prerequisites -------------------------------------------------
                Ui.Step("uv (Python package manager)");
                // uv and pyRevit follow the same pattern: report the path if found, otherwise
                // offer an install with the matching option and dry-run state. A refusal or a
                // failed install adds a warning instead of aborting.
                if (UvInstaller.IsInstalled(out var uvPath)) {
                    Ui.Ok("found (" + uvPath + ")");
                } else if (Ui.Offer("uv is missing. Install it now (Astral's official script)?",
                                   options["install-uv"], options.DryRun)) {
                    Console.WriteLine();
                    if (UvInstaller.Install(out uvPath, out string uvOut)) Ui.Ok("installed (" + uvPath + ")");
                    else warnings.Add("Could not install uv: " + uvOut + " " + UvInstaller.ManualHint);
                } else {
                    warnings.Add("uv is missing - the MCP server will not start. " + UvInstaller.ManualHint);
                }

                Ui.Step("pyRevit");
                // The pyRevit install is only offered when winget is present. Without winget the
                // else branch adds the download warning.
                if (PyRevitLocator.IsInstalled) {
                    Ui.Ok("found (" + PyRevitLocator.AppDataRoot + ")");
                } else if (Winget.IsAvailable && Ui.Offer("pyRevit is missing. Install it now (winget)?",
                                                         options["install-pyrevit"], options.DryRun)) {
                    Console.WriteLine();
                    if (Winget.Install("eirannejad.pyRevit", out string wingetOut))
                        Ui.Ok("installed - it takes effect the next time Revit starts");
                    else warnings.Add("Could not install pyRevit: " + wingetOut +
                                      " Download it from https://github.com/pyrevitlabs/pyRevit/releases");
                } else {
                    warnings.Add("pyRevit is not installed. Get it from https://github.com/pyrevitlabs/pyRevit/releases");
                }

                // the extension ---------------------------------------------------
                Ui.Step("mcp-server-for-revit-python extension");
                // A path always comes back unless an explicit --main file is missing, which
                // throws. When the extension is not installed, the expected path is returned
                // anyway so the entry can still be written.
                var mainPy = ResolveMainPy(options, warnings);

                // config files ----------------------------------------------------
                var configs = ResolveConfigs(options);
                // Reaching the catch below gives exit code 1 without writing anything.
                if (configs.Count == 0) throw new InvalidOperationException("No Claude config file to write to.");

                // Option values are tri-state. An unset option is neither true nor false, so `!=
                // false` turns routes, backups and the CLI route on unless they were explicitly
                // switched off.
                var wantRoutes = options["routes"] != false;
                var backup = options["backup"] != false;
                // The CLI route is skipped when a --config path is given or only the desktop build
                // is targeted. It also needs the claude executable to be found.
                var useClaudeCli = options["claude-cli"] != false && options.ConfigPath == null &&
                                   options.Target != "desktop" && ClaudeCli.IsAvailable(out _);

                // When the Claude CLI configures Claude Code, its config files are
                // left out of the files written directly.
                var fileConfigs = useClaudeCli
                    ? configs.Where(t => t.Kind != ClaudeKind.Code).ToList()
                    : configs;

                // The plan is printed before anything is written. Files that do not exist yet are
                // marked as ones that will be created.
                Ui.Step("Configuration to write");
                foreach (var c in fileConfigs)
                    Console.WriteLine($"    {c.Path}  ({c.Kind.ToString().ToLowerInvariant()}, found via {c.Source}" +
                                      (c.Exists ? "" : ", will be created") + ")");
                if (useClaudeCli)
                    Console.WriteLine("    Claude Code, via `claude mcp add-json ... -s user` (no path guessing)");
                if (wantRoutes)
                    Console.WriteLine($"    {PyRevitLocator.ConfigIniPath}  ([routes] on 127.0.0.1:48884)");
                Console.WriteLine("    server \"Revit Connector\" -> uv run --with \"mcp[cli]<2\" mcp run " + mainPy);
                Console.WriteLine();
                // Without --yes or auto mode the user has to agree. A dry run skips the question
                // because nothing is written anyway. Cancelling returns 0, and anything installed
                // earlier stays installed.
                if (!Ui.AssumeYes && !options.DryRun && !Ui.Confirm("Write these changes?")) {
                    Console.WriteLine("Cancelled."); return 0;
                }

                // These writes are not wrapped, so an exception from one file skips the remaining
                // files and lands in the outer catch.
                foreach (var config in fileConfigs) WriteClaudeConfig(config.Path, mainPy, options.DryRun, backup);

                // Claude Code through its CLI; if the CLI declines, its config file is written directly.
                if (useClaudeCli) {
                    if (ClaudeCli.Configure(mainPy, options.DryRun, out var cliRemoved, out var cliError)) {
                        foreach (var name in cliRemoved) Ui.Info("removed stale server \"" + name + "\" via the CLI");
                        Ui.Ok((options.DryRun ? "would add" : "added") + " \"Revit Connector\" to Claude Code (user scope)");
                    } else {
                        Ui.Info("the claude CLI declined: " + cliError);
                        // The fallback is the Code files already discovered. When none were found,
                        // the default Claude Code path is used so the entry still lands somewhere.
                        var fallback = configs.Where(t => t.Kind == ClaudeKind.Code).ToList();
                        if (fallback.Count == 0) fallback = new List<ClaudeConfigFile>
                            { new ClaudeConfigFile(ConfigLocator.CodeDefault, ClaudeKind.Code, "default") };
                        foreach (var c in fallback) WriteClaudeConfig(c.Path, mainPy, options.DryRun, backup);
                    }
                }

                if (wantRoutes) {
                    Ui.Step("pyRevit Routes server");
                    // pyRevit creates this ini on its first run, so a missing file is reported as
                    // a warning rather than an error.
                    var iniPath = PyRevitLocator.ConfigIniPath;
                    if (!File.Exists(iniPath)) {
                        warnings.Add("pyRevit config not found at " + iniPath + " - run pyRevit once, then re-run this tool.");
                    } else {
                        // Apply reports the settings it changed. An empty list means the routes
                        // server was already configured.
                        var changed = RoutesConfig.Apply(iniPath, options.DryRun, backup, out var iniBackup);
                        if (iniBackup != null) Ui.Info("backup: " + iniBackup);
                        Ui.Ok(changed.Count == 0
                            ? "already enabled on 127.0.0.1:48884"
                            : $"enabled on 127.0.0.1:48884 ({string.Join(", ", changed)})");
                    }

                    // A dead port here is expected, not an error: Revit and a model are
                    // needed for that server to actually run.
                    if (RoutesProbe.IsListening(1500))
                        Ui.Ok("a routes server is answering on 127.0.0.1:48884");
                    else Ui.Info("nothing is listening on 127.0.0.1:48884 yet - " +
                                 "expected until Revit is running with a model open.");
                }

                // optional Python reinstall
                warnings.AddRange(MaintainPython(options));

                // Claude Desktop / restart / verify -------------------------------
                Ui.Step("Claude Desktop");
                // The restart comes before verification, so the user checks a Claude that has had
                // the chance to reload the new config.
                RestartClaudeIfRunning(options, warnings);
                // auto is passed along so VerifyLoaded can tell a plain --yes, which skips the
                // check, from auto mode, which still asks.
                VerifyLoaded(options, auto, mainPy, backup, warnings);

                Console.WriteLine();
                foreach (var warning in warnings) Ui.Warn(warning);
                Console.WriteLine();
                Console.WriteLine(options.DryRun
                    ? "Dry run complete - nothing was changed."
                    : "Done. Start Revit, open a model, then ask Claude to list the Revit tools.");
                // Exit code 2 lets scripts tell a run with warnings apart from success (0) and a
                // hard error (1).
                return warnings.Count > 0 ? 2 : 0;
            } catch (Exception ex) {
                // Any exception ends the run here with only its message, for example a missing
                // --main file or a failed config write. Warnings gathered so far are not printed
                // on this path.
                Console.Error.WriteLine();
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Auto mode is never used in a dry run, when --yes is already set, or when auto is
        /// explicitly off. An explicit auto on skips the question. With no auto option the user is
        /// asked once.
        /// </summary>
        static bool ResolveAuto(Options options) {
            if (options.DryRun || options.AssumeYes || options["auto"] == false) return false;

            if (options["auto"] != true) {
                // With redirected input nobody can answer, so auto stays off instead of waiting on
                // a read.
                if (Console.IsInputRedirected) return false;

                Ui.Step("Auto mode");
                Console.WriteLine("  Say yes once and every step below is accepted automatically:");
                Console.WriteLine("  missing prerequisites are installed, the config is written, and");
                Console.WriteLine("  Claude Desktop is restarted. You will still be asked at the end");
                Console.WriteLine("  whether Claude actually picked the server up.");
                if (!Ui.Confirm("Turn auto mode on?")) return false;
            }

            // This switches Ui.AssumeYes on for the rest of the run. Because options.AssumeYes is
            // left false, VerifyLoaded can still tell this case apart.
            Ui.AssumeYes = true;
            Ui.Ok("auto mode on - answering yes to every step.");
            return true;
        }

        /// <summary>
        /// The main write loop, the CLI fallback and VerifyLoaded all use this helper, so every
        /// write reports removed stale entries, the backup path and the action taken in the same
        /// way.
        /// </summary>
        static void WriteClaudeConfig(string path, string mainPy, bool dryRun, bool backup) {
            var result = ClaudeConfig.Apply(path, mainPy, dryRun, backup);
            foreach (var removed in result.Removed) Ui.Info("removed stale server \"" + removed + "\" from " + Path.GetFileName(path));
            if (result.BackupPath != null) Ui.Info("backup: " + result.BackupPath);
            Ui.Ok($"{result.Action} \"Revit Connector\" in {path}");
        }

        // A precaution only: skipping the reinstall is fine.
        static List<string> MaintainPython(Options options) {
            // It builds its own list instead of taking the shared one, and Main appends the
            // result.
            var warnings = new List<string>();
            Ui.Step("Python 3.14.7 (the interpreter uv runs the server with)");
            Console.WriteLine("  Note: Claude's MCP integration sometimes does not come up fully until this");
            Console.WriteLine("  Python is reinstalled, so this is a precaution - nothing is wrong if you skip it.");

            // uv is checked again because it may have been declined or failed to install earlier.
            // That case only prints an info line, since the offered command is a uv command.
            if (!UvInstaller.IsInstalled(out _)) {
                Ui.Info("skipped - uv is not available. " + PythonInstaller.ManualHint);
                return warnings;
            }

            // Declining returns the empty list, so skipping adds no warning.
            if (!Ui.Offer("Reinstall Python 3.14.7 now (uv python install --reinstall)?",
                          options["reinstall-python"], options.DryRun))
                return warnings;

            Console.WriteLine();
            if (PythonInstaller.Reinstall(out var pythonOut))
                Ui.Ok("reinstalled (3.14.7)");
            else
                warnings.Add($"Could not reinstall Python 3.14.7: {pythonOut} " +
                             PythonInstaller.ManualHint);
            return warnings;
        }

        // Claude only reloads its config on a cold start.
        static void RestartClaudeIfRunning(Options options, List<string> warnings) {
            // If Claude is not running, nothing more is needed: its next start reads the new file.
            if (!ClaudeApp.IsRunning) {
                Ui.Info("not running - it will read the new config the next time you start it.");
                return;
            }

            if (Ui.Offer("Claude is running and only reloads its config on a cold start. Restart it now?",
                         options["restart-claude"], options.DryRun)) {
                if (ClaudeApp.Restart(out var restartError)) {
                    Ui.Ok("restarted");
                    return;
                }
                // The returned error text comes first, followed by the manual restart hint.
                warnings.Add(restartError + " Close Claude from the tray and start it again.");
                return;
            }

            // In a dry run no config changed, so a running Claude is not worth a warning.
            // Otherwise declining leaves it on the old config.
            if (!options.DryRun) {
                warnings.Add("Claude is still running with the old config - fully quit and reopen it.");
            }
        }

        // Asks whether Claude picked the server up; if not, lets the user pick the
        // config file Claude actually reads and applies the same change there.
        static void VerifyLoaded(Options options, bool autoMode, string mainPy, bool backup, List<string> warnings) {
            // The check needs a person at the console, so it is skipped in dry runs, when verify
            // is off, or when input is redirected.
            if (options.DryRun || options["verify"] == false || Console.IsInputRedirected) return;
            // This is the command-line --yes, not Ui.AssumeYes. Auto mode sets only the latter, so
            // it still reaches the question below.
            if (options.AssumeYes && !autoMode) return;

            Ui.Step("Check");
            Console.WriteLine("  In Claude, \"Revit Connector\" should now be listed under MCP servers.");

            // There are at most three rounds. Each "no" lets the user pick another file, writes
            // the entry there and restarts Claude before asking again. The write is never a dry
            // run, because dry runs returned above.
            for (int attempt = 0; attempt < 3; attempt++) {
                if (Ui.Confirm("Is the config loaded (do you see the server in Claude)?")) {
                    Ui.Ok("confirmed.");
                    return;
                }

                Ui.Info("Then Claude is reading a different config file. Pick the one it actually uses and I will apply the same change there.");
                var picked = FilePicker.Pick("Select the Claude config file Claude is using",
                                             Path.GetDirectoryName(ConfigLocator.DesktopDefault));
                // Cancelling the picker ends the check with a warning instead of asking again.
                if (picked == null) {
                    warnings.Add("Could not confirm the server loaded, and no config file was picked. Run with --where to see every config found, or pass --config <path>.");
                    return;
                }

                try {
                    WriteClaudeConfig(picked, mainPy, false, backup);
                } catch (Exception ex) {
                    // A failed write is shown, and the loop moves straight to the next attempt
                    // without restarting Claude.
                    Ui.Fail("could not write " + picked + ": " + ex.Message);
                    continue;
                }

                RestartClaudeIfRunning(options, warnings);
            }

            // This is reached only after three rounds that did not end in a confirmation.
            warnings.Add("Still not loaded after three tries. Run --where to list every config found, and check Claude's own MCP settings screen for the path it reads.");
        }

        /// <summary>
        /// The lookup order is: an explicit --main path, which must exist; then a main.py found
        /// through pyRevit, optionally updated; then an offered clone into the default path; and
        /// finally the expected default path, returned with a warning even though it does not
        /// exist.
        /// </summary>
        static string ResolveMainPy(Options options, List<string> warnings) {
            if (options.MainPyPath != null) {
                var given = Path.GetFullPath(options.MainPyPath);
                if (!File.Exists(given)) throw new FileNotFoundException("No main.py at " + given);
                Ui.Ok("using " + given);
                return given;
            }

            var mainPy = PyRevitLocator.FindMainPy();
            if (mainPy != null) {
                Ui.Ok("found (" + mainPy + ")");
                // git pull runs in the folder that holds main.py.
                var repoDir = Path.GetDirectoryName(mainPy);

                if (Ui.Offer("Check for an extension update (git pull)?", options["update-extension"], options.DryRun)) {
                    // A failed update is only an info line, and the existing main.py is still
                    // used.
                    if (ExtensionInstaller.Update(repoDir, out var pullOut)) Ui.Ok("up to date");
                    else Ui.Info("skipped the update: " + pullOut);
                }
                return mainPy;
            }

            Ui.Info("not installed.");
            if (Ui.Offer("Install it now (git clone into " + ExtensionInstaller.DefaultPath + ")?",
                         options["install-extension"], options.DryRun)) {
                // Without git the clone cannot run, so the warning points to installing it or
                // installing through pyRevit instead.
                if (!PrepareGit(options, warnings)) {
                    warnings.Add("Git is required to clone the extension. Install it from https://git-scm.com/download/win" +
                                 ", or install the extension from pyRevit > Extensions.");
                } else {
                    Console.WriteLine();
                    if (ExtensionInstaller.Clone(ExtensionInstaller.DefaultPath, out var cloned, out var cloneOut)) {
                        Ui.Ok("installed (" + cloned + ")");
                        return cloned;
                    }
                    warnings.Add("Could not install the extension: " + cloneOut);
                }
            }

            // This is main.py inside the clone's target folder, the same folder the offered
            // install would use.
            var fallback = Path.Combine(ExtensionInstaller.DefaultPath, "main.py");
            warnings.Add("The extension is not installed. Install it from pyRevit > Extensions " +
                         "(or re-run this tool and accept the offer), then re-run. Writing the expected path for now: " + fallback);
            return fallback;
        }

        /// <summary>
        /// It returns true only when git can be located. After a successful winget install git is
        /// looked up again, so it still returns false if it then cannot be found.
        /// </summary>
        static bool PrepareGit(Options options, List<string> warnings) {
            if (ExtensionInstaller.IsGitInstalled(out var gitPath)) {
                Ui.Info("git found (" + gitPath + ")");
                return true;
            }

            // Without winget there is no install route. Returning false lets the caller's git
            // warning cover it.
            if (!Winget.IsAvailable) return false;
            if (!Ui.Offer("Git is missing and is needed for that. Install it now (winget)?",
                          options["install-git"], options.DryRun)) return false;

            Console.WriteLine();
            if (Winget.Install("Git.Git", out var gitOut))
                return ExtensionInstaller.IsGitInstalled(out _);
            warnings.Add("Could not install Git: " + gitOut);
            return false;
        }

        // What to write. Normally every Claude config found is filled in with
        // the same entry, so the desktop and code builds do not drift apart.
        static List<ClaudeConfigFile> ResolveConfigs(Options options) {
            // An explicit --config path skips discovery and --target. Its kind is taken from the
            // file name: Code only when the name matches the Code config file name,
            // case-insensitively, and Desktop otherwise.
            if (options.ConfigPath != null) {
                var full = Path.GetFullPath(options.ConfigPath);
                var kind = Path.GetFileName(full).Equals(ConfigLocator.CodeFileName, StringComparison.OrdinalIgnoreCase)
                    ? ClaudeKind.Code : ClaudeKind.Desktop;
                return new List<ClaudeConfigFile> { new ClaudeConfigFile(full, kind, "--config") };
            }

            var all = ConfigLocator.Discover();
            // desktop or code narrows the discovered files to one kind. Any other value, including
            // both or none, keeps all of them.
            var filtered = options.Target switch {
                "desktop" => all.Where(f => f.Kind == ClaudeKind.Desktop).ToList(),
                "code" => all.Where(f => f.Kind == ClaudeKind.Code).ToList(),
                _ => all,
            };

            // When nothing matched, default paths are used: code gives the Code default, both
            // gives both defaults, and anything else gives only the Desktop default. For example,
            // with no target set and no files found, only the Desktop default is written.
            if (filtered.Count == 0) {
                return options.Target switch {
                    "code" => new List<ClaudeConfigFile>
                        { DefaultConfig(ClaudeKind.Code) },
                    "both" => new List<ClaudeConfigFile>
                        { DefaultConfig(ClaudeKind.Desktop), DefaultConfig(ClaudeKind.Code) },
                    _ => new List<ClaudeConfigFile> { DefaultConfig(ClaudeKind.Desktop) },
                };
            }
            return filtered;
        }

        /// <summary>
        /// The source "default" marks these as not discovered, and the plan prints it after "found
        /// via".
        /// </summary>
        static ClaudeConfigFile DefaultConfig(ClaudeKind kind) => kind == ClaudeKind.Desktop
            ? new ClaudeConfigFile(ConfigLocator.DesktopDefault, ClaudeKind.Desktop, "default")
            : new ClaudeConfigFile(ConfigLocator.CodeDefault, ClaudeKind.Code, "default");

        /// <summary>
        /// This is the read-only report for --where. It lists each discovered file with a rough
        /// status, then the Claude Desktop processes a restart would close.
        /// </summary>
        static void ListConfigs() {
            Ui.Step("Claude config files found");
            var files = ConfigLocator.Discover();
            if (files.Count == 0) {
                Ui.Warn("none found. Start Claude once so it writes a config, then re-run.");
                Ui.Info("the default Claude Desktop path would be " + ConfigLocator.DesktopDefault);
                Ui.Info("the default Claude Code path would be    " + ConfigLocator.CodeDefault);
                return;
            }
            foreach (var f in files) {
                Ui.Ok(f.ToString());
                try {
                    var text = File.ReadAllText(f.Path);
                    // These are plain substring checks, not JSON parsing. The server name or the
                    // extension name appearing anywhere in the file counts as an entry, and that
                    // check wins over the mcpServers check.
                    var hasNode = text.Contains("\"mcpServers\"", StringComparison.Ordinal);
                    var hasEntry = text.Contains(Options.ServerName, StringComparison.OrdinalIgnoreCase)
                                   || text.Contains("mcp-server-for-revit-python", StringComparison.OrdinalIgnoreCase);
                    Ui.Info(hasEntry ? "already has a pyRevit MCP entry"
                        : hasNode ? "has an mcpServers node, no pyRevit entry" : "no mcpServers node yet");
                } catch (Exception ex) {
                    // A file that cannot be read is reported, and the listing continues with the
                    // next one.
                    Ui.Warn("could not read it: " + ex.Message);
                }
            }

            Ui.Step("Claude Desktop processes (what a restart would close)");
            // Only the returned descriptions are printed here, so this report never closes any
            // process.
            var running = ClaudeApp.DescribeRunning();
            if (running.Count == 0)
                Ui.Info("none - the Claude Code CLI is also claude.exe, and is deliberately never touched.");
            else
                foreach (var line in running) Ui.Ok(line);
        }
    }

}
