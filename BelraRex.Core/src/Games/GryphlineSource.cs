namespace BelraRex.Core.Games;

/// <summary>
/// Arknights: Endfield (and any future Gryphline title) on the Gryphline launcher.
///
/// It publishes no game registry key, so the games folders are found from the launcher's
/// shell open verb (<c>HKCU|HKLM\Software\Classes\GryphlineLauncher*\shell\open\command</c>).
/// A <c>games</c> folder is looked for beside the launcher <c>.exe</c> and one directory
/// above it. Handlers may also touch <see cref="ILeavesOut.LeftOut"/> so the user can say no.
/// </summary>
public sealed class GryphlineSource : IGameSource, ILeavesOut
{
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Endfield"] = "Arknights: Endfield",
    };

    public Store Store => Store.Other;

    /// <summary>
    /// By default nothing is excluded.
    /// </summary>
    public Func<string, bool> LeftOut { get; set; } = _ => false;

    /// <summary>
    /// Test hook. <c>null</c> means "ask the registry".
    /// </summary>
    IEnumerable<string>? exeOverride;

    public IReadOnlyList<Game> Discover()
    {
        var r = new List<Game>();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Off Windows, with no override, nothing is found.
        foreach (var exe in exeOverride ?? (OperatingSystem.IsWindows() ? LauncherExes() : Array.Empty<string>()))
        {
            var launcherDir = Path.GetDirectoryName(exe); // .\<launcher>
            // Look for the games folder both beside the launcher and one above it.
            foreach (var root in new[] { launcherDir, Path.GetDirectoryName(launcherDir ?? "") }.OfType<string>().Where(r => r.Length > 0))
            {
                var games = Path.Combine(root, "games");
                // LeftOut is asked before Directory.Exists, so an excluded folder is never
                // touched.
                if (LeftOut(games) || !Directory.Exists(games))
                {
                    continue;
                }
                string[] dirs;
                try
                {
                    dirs = Directory.GetDirectories(games);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    continue; // The folder can be removed while being read.
                }
                foreach (var dir in dirs)
                {
                    try
                    {
                    // Keyed across every root and launcher, so a folder reached twice is listed
                    // once.
                    if (!done.Add(GameFiles.DirKey(dir)) || LeftOut(dir))
                    {
                        continue;
                    }
                    var gameExe = GameFiles.FindExe(dir);
                    if (gameExe == null)
                    {
                        continue;
                    }
                    var key = Path.GetFileNameWithoutExtension(gameExe);
                    // The id comes from the exe name, lowercased: `Endfield.exe` gives
                    // "gryphline:endfield" and "Arknights: Endfield". Unknown names fall back to
                    // the folder name.
                    r.Add(new Game("gryphline:" + key.ToLowerInvariant(), Names.GetValueOrDefault(key)
                        ?? Path.GetFileName(dir), Store.Other, dir, gameExe, null));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    GameFiles.Skip("GRYPHLINK", dir, e); // One bad folder must not hide the rest.
                }
            }
        }
        }
        return r;
    }

    /// <summary>
    /// The launcher's own <c>.exe</c> path for each install's shell open verb, whatever the
    /// publisher called it (older ones used Hypergryph's name). Only paths that exist are kept.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static IEnumerable<string> LauncherExes()
    {
        var r = new List<string>();
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            // An unreadable hive is passed over so the other hive is still searched.
            try
            {
                using var classes = hive.OpenSubKey(@"Software\Classes");
                if (classes == null)
                {
                    continue;
                }
                foreach (var sub in classes.GetSubKeyNames().Where(n =>
                    n.StartsWith("gryphlinelauncher", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("hypergryphlauncher", StringComparison.OrdinalIgnoreCase))) // Older name.
                {
                    using var open = classes.OpenSubKey(sub + @"\shell\open\command");
                    // The null name reads the key's default value; a missing or non-string value
                    // is skipped.
                    if (open?.GetValue(null) is not string command)
                    {
                        continue;
                    }
                    var exe = ExeOf(command);
                    if (exe != null && File.Exists(exe))
                    {
                        r.Add(exe);
                    }
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }
        return r.Distinct(StringComparer.OrdinalIgnoreCase); // The same launcher can be registered in both hives.
    }

    /// <summary>
    /// The command-line's executable, from the quoted form
    /// (<c>"C:\...\Launcher.exe" --url=... "%1"</c>) or, unquoted, up to the first <c>.exe</c>.
    /// </summary>
    internal static string? ExeOf(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var last = command.IndexOf('"', 1);
            // An unclosed quote (IndexOf gives -1) or an empty pair of quotes (last is 1) yields
            // null rather than an empty path.
            return last > 1 ? command.Substring(1, last - 1) : null;
        }
        var end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The +4 keeps ".exe" itself: `C:\L\Launcher.exe --x` gives `C:\L\Launcher.exe`, so an
        // unquoted path with spaces still survives.
        return end < 0 ? null : command[..(end + 4)];
    }
}
