using System.Runtime.InteropServices;

namespace BelraRex.Core.App;

/// <summary>
/// Checks the flags the executable was started with. <c>--version</c> and <c>--help</c> are
/// answered on the console. A command word of the CLI or an unknown flag is refused with
/// exit code 2. Everything else is left to the app.
/// </summary>
public static class LaunchArgs
{
    // Velopack's command-line hooks for install, update, obsolete and uninstall, in both spellings.
    private static readonly string[] VelopackHooks =
        new[] { "install", "updated", "obsolete", "uninstall" }
            .SelectMany(h => new[] { "--veloapp-" + h, "--squirrel-" + h })
            .ToArray();

    /// <summary>
    /// Indexing VelopackHooks by position assumes it holds exactly eight entries: four hooks in two
    /// spellings each. Adding a hook to that array without listing it here leaves the new flag
    /// refused as unknown.
    /// </summary>
    private static readonly string[] Known = new List<string>
    {
        "--tray",
        "--driver-updated",
        "--notice",
        "--offline-cleanup",
        "--fake", "--screenshots", "--memory",
        VelopackHooks[0], VelopackHooks[1], VelopackHooks[2], VelopackHooks[3], VelopackHooks[4], VelopackHooks[5], VelopackHooks[6], VelopackHooks[7],
        "-Embedding",
    }.ToArray();

    // Arguments that are accepted by their prefix.
    private static readonly string[] KnownPrefixes = new[]
    {
        "----AppNotificationActivated:",
        "-psn_",
    };

    /// <summary>
    /// Returns the exit code when the arguments are handled here, or null when the app
    /// should start.
    /// </summary>
    public static int? Handled(string[] args)
    {
        // Both writers attach the console before every line, so nothing is attached when the app
        // is about to start normally.
        void stdout(string line)
        {
            Attach();
            Console.Out.WriteLine(line);
        }

        void stderr(string line)
        {
            Attach();
            Console.Error.WriteLine(line);
        }

        // With no arguments the app starts; only the first argument is inspected, so later ones
        // are never checked here.
        if (args.Length == 0) return null;
        var a = args[0];
        // The short forms are matched exactly and case-sensitively, like every other comparison in
        // this method.
        if (a == "--version" || a == "-v") { stdout(AppVersion.Current.ToString()); return 0; }
        if (a == "--help" || a == "-h") { stdout(Usage); return 0; }
        // A command word belongs to the CLI, not to the app.
        if (CliCommands.All.Contains(a, StringComparer.Ordinal)) { stderr(a + " is a command of BelraRex's CLI\n" + Usage); return 2; }
        // A first argument without a leading dash passes through to the app unless it is a CLI
        // command word.
        if (a.StartsWith('-') && !Known.Contains(a, StringComparer.Ordinal)
            && !KnownPrefixes.Any(p => a.StartsWith(p, StringComparison.Ordinal))) { stderr("unknown argument: " + a + "\n" + Usage); return 2; }
        return null;
    }

    /// <summary>
    /// Windows-only import; Attach calls it only behind an OS check, so other platforms never load
    /// it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// On Windows, attaches to the console of the invoking process so that the output
    /// reaches the terminal the app was started from.
    /// </summary>
    private static void Attach()
    {
        // -1 asks for the parent process's console. The result is ignored, so output written with
        // no console to attach to is simply lost.
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
    }

    /// <summary>
    /// The usage text differs by OS because the CLI is reached differently: a separate executable
    /// on Windows, a --cli flag elsewhere.
    /// </summary>
    private static string Usage => OperatingSystem.IsWindows()
        ? "usage: BelraRex [--version | --help]\nCommands go to the CLI in the app's cli folder: belrarex <command>, for example belrarex status <game>."
        : "usage: BelraRex [--version | --help]\nCommands go to the CLI: run this app with --cli <command>, for example --cli status <game>.";
}
