namespace BelraRex.Core.Games;
/// <summary>The games added to the Steam client by hand, listed when one names a Windows program outside the system's and
/// Steam's own folders.</summary>
public sealed class SteamShortcutSource : IGameSource, ILeavesOut
{
    /// <summary>What every frontend shows for a shortcut that Steam names no Proton for.</summary>
    public const string NotReadyReason = "pick a Proton in its Properties, Compatibility";
    /// <summary>The same, for one Steam runs without Proton.</summary>
    public const string NoProton = "Steam runs it without Proton: pick a Proton in its Properties, Compatibility";

    /// <summary>The client this reads, or null for this machine's own.</summary>
    private string? root;

    public Store Store => Store.Other;

    /// <summary>The executable outside a scan is never opened.</summary>
    public System.Func<string, bool> LeftOut { get; set; } = _ => false;

    /// <summary>Where each one left out is said, set by a frontend: left out silently when null.</summary>
    public System.IProgress<string>? Log { get; set; }

    private string Root => this.root ?? SteamSource.Root();

    /// <inheritdoc/>
    /// <remarks>One per shortcut whose program passes `GameOf`'s checks. One that was found and can't be listed says why on
    /// the log, as does each file that couldn't be read.</remarks>
    public System.Collections.Generic.IReadOnlyList<Game> Discover()
    {
        var steamRoot = this.Root;
        var found = new System.Collections.Generic.List<Game>();
        foreach (var s in SteamShortcuts.All(steamRoot, why => Log?.Report("Steam: " + why)))
        {
            // LeftOut is checked against the program as the shortcut writes it, before any path is
            // resolved.
            if (LeftOut(s.Exe))
                continue;
            if (GameOf(steamRoot, s, out var report) is { } game)
                found.Add(game);
            else if (report is not null)
                Log?.Report("Steam: the non-Steam game " + s.Name + " isn't listed: " + report);
        }
        return found;
    }

    /// <returns>`NotReadyReason` for a shortcut Steam names no Proton for; null otherwise.</returns>
    public string? NotReady(Game g) => SteamShortcuts.AppId(g.Id) is { } app && !Proton(this.Root, app) ? NotReadyReason : null;

    /// <summary>Whether Steam names a compatibility tool for this appid.</summary>
    private static bool Proton(string root, uint app) => SteamSource.CompatTool(root, app, userOnly: false) is not null;

    /// <summary>The game a shortcut is, or null with the reason why (no reason for a program that isn't a Windows one and has
    /// no Proton).</summary>
    internal static Game? GameOf(string root, SteamShortcut s, out string? why)
    {
        why = null;
        // A program without .exe is dropped, and a reason is given only when Steam would run it
        // with Proton.
        if (!s.Exe.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
        {
            if (Proton(root, s.AppId))                      // Told to run with Proton, so worth saying why it's left out.
            {
                why = System.IO.Path.GetFileName(s.Exe) + " isn't a Windows program";
            }
            return null;
        }
        try
        {
            // The Steam folders are resolved once and reused for every check on this shortcut.
            var steam = SteamFolders(root);
            if (PathProblem(s.Exe, steam) is { } pathWhy)
            {
                why = pathWhy;
                return null;
            }
            if (s.StartDir.Length > 0 && PathProblem(s.StartDir, steam) is { } dirWhy)
            {
                why = "its start folder: " + dirWhy;
                return null;
            }
            var added = ManualSource.Resolve(s.Exe, false);
            // The first reason found wins, and the checks go in order: install folder, then
            // program, then RootProblem.
            why = PathProblem(added.InstallDir, steam) ?? PathProblem(added.Exe, steam) ?? ManualSource.RootProblem(added.InstallDir, added.Exe, System.Array.Empty<Game>());
            return why is null ? new Game(SteamShortcuts.IdOf(s.AppId), s.Name.Length > 0 ? s.Name : added.Name, Store.Other, added.InstallDir, added.Exe, null) : null;
        }
        catch (System.ArgumentException e) { why = e.Message; }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or System.NotSupportedException) { why = e.Message; }
        catch (System.Exception e) when (e is not System.OperationCanceledException) { why = e.GetType().Name + ": " + e.Message; }
        return null;
    }

    /// <summary>Why a start folder can't be a shortcut's, by `PathProblem`, or null.</summary>
    internal static string? StartProblem(string root, string start) => PathProblem(start, SteamFolders(root));

    /// <param name="path">A program or folder a shortcut names.</param>
    /// <param name="steam">The client's own folder and its libraries' `steamapps` folders, resolved once.</param>
    /// <returns>Why it can't be a game's, by its resolved location: not a full path, missing, a whole drive, in the system's
    /// folders, a whole Wine drive or Wine's Windows folder, a Steam game's folder, or elsewhere in Steam's own folders except
    /// a Wine prefix's drive under `compatdata`; null otherwise.</returns>
    internal static string? PathProblem(string path, (string library, System.Collections.Generic.List<string> apps) steam)
    {
        if (!System.IO.Path.IsPathFullyQualified(path))
            return path + " isn't a full path";
        // A link is judged by its target, so a link placed outside blocked folders still counts as
        // inside them when it points there.
        var real = GameFiles.FinalPath(path);                          // Where it points, not the route to it.
        if (real is null)
            return path + " doesn't exist";
        if (System.IO.Path.GetPathRoot(real) == real)
            return real + " is a whole drive";
        if (SystemFolders.Any(dir => IsIn(real, dir)))
            return real + " is in the system's folders";
        // Only '/' is split on, so the Wine checks below apply to Unix-style paths.
        var parts = real.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i] != "drive_c")
                continue;
            if (i == parts.Length - 1)
                return real + " is a whole Wine drive";
            if (parts[i + 1].Equals("windows", System.StringComparison.OrdinalIgnoreCase))
                return real + " is in Wine's Windows folder";
        }
        if (steam.apps.FirstOrDefault(dir => IsIn(real, dir)) is { } app)
        {
            var rel = System.IO.Path.GetRelativePath(app, real).Split('/');
            // The first pattern means common/ plus at least one more part, so "common" itself
            // counts as Steam's own folder. The second allows anything at least one level below
            // compatdata/<id>/pfx/drive_c, which is a prefix's drive contents.
            return rel is [var first, _, ..] && first == "common"
                ? real + " is a Steam game's folder: Steam lists that game"
                : rel is [var top, _, var pfx, var drive, _, ..] && top == "compatdata" && pfx == "pfx" && drive == "drive_c"
                    ? null
                    : real + " is in Steam's own folder";
        }
        return IsIn(real, steam.library)
            ? real + " is in Steam's own folder" : null;

        static bool IsIn(string real, string dir)
            => real == dir || real.StartsWith(System.IO.Path.TrimEndingDirectorySeparator(dir) + "/", System.StringComparison.Ordinal);
    }
    /// <summary>The system's own folders, none of which holds a game's program.</summary>
    private static readonly string[] SystemFolders = ["/bin", "/boot", "/etc", "/lib", "/lib32", "/lib64", "/libx32", "/proc", "/sbin", "/snap", "/sys", "/usr"];

    /// <summary>The client's own folder and its libraries' `steamapps` folders, resolved as `Real` does.</summary>
    private static (string library, System.Collections.Generic.List<string> apps) SteamFolders(string root)
        => (Real(root), SteamSource.Libraries(root).Select(l => Real(System.IO.Path.Combine(l, "steamapps"))).Distinct(System.StringComparer.Ordinal).ToList());

    /// <summary>A folder's final location, or its full path when that can't be resolved.</summary>
    internal static string Real(string f) => GameFiles.FinalPath(f) ?? System.IO.Path.GetFullPath(f);
}
