/*
 * Writes the configurator's console output: a dashed header, step markers and colored status tags,
 * each followed by uncolored text. Offer and Confirm answer yes/no questions. Offer lets an
 * explicit flag, a dry run or the shared AssumeYes setting decide first, and only then falls
 * through to the interactive Confirm loop. Version gives the entry assembly's version for display.
 */
using System;
using System.Reflection;

namespace PyRevitMcpConfigurator;

internal static class Ui
{
    /// <summary>
    /// Process-wide setting: when true, Offer answers yes without prompting, unless the flag forced
    /// no or the run is a dry run.
    /// </summary>
    public static bool AssumeYes { get; set; }

    /// <summary>
    /// The configurator's own version, taken from the entry assembly.
    /// `InformationalVersion` may carry a `+sha` suffix that is meaningless to a user,
    /// so it is trimmed.
    /// </summary>
    public static string Version
    {
        get
        {
            string? info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without an informational version, falls back to the assembly version, and to
            // "unknown" when there is no entry assembly.
            if (string.IsNullOrWhiteSpace(info))
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

            // For example "1.2.0+abc123" yields "1.2.0"; a string with no plus sign is returned
            // whole.
            int plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
    }

    public static void Header(string text)
    {
        Console.WriteLine();
        Console.WriteLine(text);
        Console.WriteLine(new string('-', text.Length));
    }

    public static void Step(string text)
    {
        Console.WriteLine();
        Write(ConsoleColor.Cyan, "> ", text);
    }

    public static void Ok(string text) =>
        Write(ConsoleColor.Green, "  [ok]   ", text);

    public static void Info(string text) =>
        Write(ConsoleColor.DarkGray, "  [info] ", text);

    public static void Warn(string text) =>
        Write(ConsoleColor.Yellow, "  [warn] ", text);

    public static void Fail(string text) =>
        Write(ConsoleColor.Red, "  [fail] ", text);

    /// <summary>
    /// Resolves a tri-state flag (`--yes` / `--no`) against the live prompt, so the
    /// flags and the interactive flow share one code path.
    /// </summary>
    public static bool Offer(string question, bool? forced, bool dryRun)
    {
        // Checked first, so an explicit no wins over both a dry run and AssumeYes.
        if (forced == false) return false; // explicit opt-out

        // A dry run never prompts and always reports no, so nothing is performed.
        if (dryRun)
        {
            Info($"would offer: {question}");
            return false;
        }

        if (forced == true || AssumeYes)
        {
            Info($"{question} -> yes");
            return true;
        }

        return Confirm(question);
    }

    public static bool Confirm(string question)
    {
        while (true)
        {
            Console.Write($"  {question} [y/N] ");
            string? answer = Console.ReadLine()?.Trim().ToLowerInvariant();

            switch (answer)
            {
                case "y" or "yes":
                    return true;
                // Pressing Enter gives no, matching the [y/N] default; null (end of input) also
                // gives no, so the loop cannot spin forever without input.
                case "" or "n" or "no" or null:
                    return false;
                default:
                    Console.WriteLine("  Please answer y or n.");
                    break;
            }
        }
    }

    private static void Write(ConsoleColor color, string tag, string text)
    {
        // Only the tag is colored; the previous color is restored before the message text is
        // written.
        ConsoleColor previous = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.Write(tag);
        Console.ForegroundColor = previous;
        Console.WriteLine(text);
    }
}
