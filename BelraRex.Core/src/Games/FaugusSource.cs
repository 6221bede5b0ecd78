/*
 * Turns the games that Faugus Launcher lists in games.json into Game records, and later reads
 * those files again to report a tracked game's Wine prefix and Proton build, the command that
 * starts it through Faugus, and whether another listed game would match a given variable. Each
 * folder set pairs a data folder holding games.json with a config folder holding config.json and
 * envar.json; only the Flatpak set also has a cache folder. Entries parses games.json, Runner
 * resolves "Default" through config.json, and Env gathers the variables Faugus hands the game.
 * Game ids are IdPrefix followed by the Faugus gameid, and PrefixOf and Launch answer from the
 * first folder set whose games.json lists that id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelraRex.Core.Games;

/// <summary>Games Faugus Launcher has installed, so they show up as games.</summary>
public sealed class FaugusSource : IGameSource, ILeavesOut
{
    public const string IdPrefix = "faugus:";

    /// Faugus installed as a Flatpak, which is what the Flatpak this needs is.
    public const string Flatpak = "io.github.Faugus.faugus-launcher";

    /// <summary>
    /// When these are null, Discover uses Folders() and SteamSource.Root() instead.
    /// </summary>
    IReadOnlyList<(string Data, string Config, string? Cache)>? folders;
    string? steamRoot;

    /// <summary>
    /// Ordinal, and at least one character must follow the prefix: "faugus:" alone is false,
    /// "faugus:abc" is true.
    /// </summary>
    public static bool Is(string gameId) =>
        gameId.StartsWith(IdPrefix, StringComparison.Ordinal) && gameId.Length > IdPrefix.Length;

    /// <summary>Faugus's data and config folders, native and Flatpak, and the Flatpak's cache.</summary>
    public static IReadOnlyList<(string Data, string Config, string? Cache)> Folders(string? home = null)
    {
        // An environment value is used only when it is non-empty and rooted, so a relative value
        // such as "share" falls back to the default under home.
        string Xdg(string name, string fallback)
        {
            var set = Environment.GetEnvironmentVariable(name);
            return set is { Length: > 0 } && Path.IsPathRooted(set) ? set : fallback;
        }

        // The native set comes first and the Flatpak set second. That order matters because
        // Discover keeps the first duplicate and PrefixOf and Launch stop at the first set that
        // lists the id.
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var app = Path.Combine(home, ".var", "app", Flatpak);
        return [
            (Path.Combine(Xdg("XDG_DATA_HOME", Path.Combine(home, ".local", "share")), "faugus-launcher"),
                Path.Combine(Xdg("XDG_CONFIG_HOME", Path.Combine(home, ".config")), "faugus-launcher"), null),
            (Path.Combine(app, "data", "faugus-launcher"), Path.Combine(app, "config", "faugus-launcher"),
                Path.Combine(app, "cache"))];
    }

    public Store Store => Store.Other;
    public IProgress<string>? Log { get; set; }

    /// <summary>
    /// The default leaves nothing out; Discover tests each entry's exe path against it.
    /// </summary>
    public Func<string, bool> LeftOut { get; set; } = _ => false;

    public IReadOnlyList<Game> Discover()
    {
        var games = new List<Game>();
        var steamRoot = this.steamRoot ?? SteamSource.Root();
        foreach (var (data, config, _) in folders ?? Folders())
        foreach (var entry in Entries(data))
        {
            // Games Faugus runs natively or through Steam are logged and skipped before LeftOut or
            // any file checks.
            var runner = Runner(entry, config);
            if (runner is "Linux-Native" or "Steam")
            {
                Log?.Report($"Faugus: {entry.Title} isn't listed: Faugus runs it with {runner}");
                continue;
            }

            if (LeftOut(entry.Exe))
                continue;
            if (GameOf(entry, steamRoot, out var why) is { } game)
                games.Add(game);
            else
                Log?.Report($"Faugus: {entry.Title} isn't listed: {why}");
        }

        // DistinctBy keeps the first game with each id, so a gameid listed by both the native and
        // the Flatpak Faugus yields one game, the native one.
        return games.DistinctBy(g => g.Id).ToList();
    }

    /// <summary>The variable that names a Faugus game to Faugus: FAUGUSID with the game's id.</summary>
    public static (string Name, string Value)? LaunchVariable(Game g)
    {
        // For example, "faugus:abc" gives ("FAUGUSID", "abc").
        if (!Is(g.Id)) return null;
        return ("FAUGUSID", g.Id[IdPrefix.Length..]);
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, '-', '.' and '_', but not "." or "..", so an id can
    /// never carry a path separator; Entries drops entries that fail it.
    /// </summary>
    static bool SafeId(string id) => id.Length is > 0 and <= 128
        && id is not ("." or "..")
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    static Game? GameOf(Entry entry, string? steamRoot, out string? why)
    {
        why = null;
        try
        {
            // The checks run in order: the .exe extension, then the listed exe against Steam, then
            // the resolved install dir and exe, then ManualSource.RootProblem. The first reason
            // found is the one reported.
            if (!entry.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                why = $"{Path.GetFileName(entry.Exe)} isn't a Windows program";
                return null;
            }

            if (SteamShortcutSource.StartProblem(steamRoot, entry.Exe) is { } broken)
            {
                why = broken;
                return null;
            }

            // Resolve can give an install dir and exe that differ from entry.Exe, so both are
            // checked again.
            var spec = ManualSource.Resolve(entry.Exe);
            why = SteamShortcutSource.StartProblem(steamRoot, spec.InstallDir)
                  ?? SteamShortcutSource.StartProblem(steamRoot, spec.Exe)
                  ?? ManualSource.RootProblem(spec.InstallDir, spec.Exe);
            return why == null
                ? new Game(IdPrefix + entry.Id, entry.Title, Store.Other, spec.InstallDir, spec.Exe)
                : null;
        }
        catch (ArgumentException e) { why = e.Message; return null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        { why = e.Message; return null; }
        catch (Exception e) when (e is not OperationCanceledException)
        { why = $"{e.GetType().Name}: {e.Message}"; return null; }
    }

    /// <summary>Where a game's details live, read again the way Discover read them, because the prefix and the
    /// version have to be the ones Faugus will use when it starts the game: a copy taken the day the game was
    /// tracked goes stale the first time the prefix is hardened or the Proton version bumps.</summary>
    public static LauncherPrefix? PrefixOf(Game g, out string? why,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null)
    {
        // Only the first folder set listing the id is used: if its entry fails a check, the
        // Flatpak set is not tried.
        why = null;
        if (!Is(g.Id)) return null;
        var id = g.Id[IdPrefix.Length..];
        try
        {
            foreach (var (data, config, cache) in folders ?? Folders())
            {
                var entry = Entries(data).FirstOrDefault(e => e.Id == id);
                if (entry == null)
                    continue;
                // The prefix has already had a leading "~/" expanded by Entries, and it must then
                // be fully qualified.
                if (entry.Prefix is not { Length: > 0 } prefix || !Path.IsPathFullyQualified(prefix))
                {
                    why = "Faugus names no Wine prefix for it";
                    return null;
                }

                // Null or empty when the game says "Default" and config.json is unreadable or has
                // no default-runner.
                if (Runner(entry, config) is not { Length: > 0 } runner)
                {
                    why = "Faugus names no runner for it: pick a Proton in its settings";
                    return null;
                }

                if (runner is "Linux-Native" or "Steam")
                {
                    why = $"Faugus runs it with {runner}, not on a Proton";
                    return null;
                }

                if (Build(runner) is not { } executable)
                {
                    why = $"its runner {runner} isn't installed where Faugus looks for it";
                    return null;
                }

                // Trimming turns a prefix such as "/games/pfx/" into "/games/pfx"; cache is
                // non-null only when the entry came from the Flatpak set.
                return new LauncherPrefix("Faugus", Path.TrimEndingDirectorySeparator(prefix), executable, true,
                    cache, Env(entry, config), true, entry.GameArgs);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        { why = $"Faugus's files couldn't be read: {e.Message}"; return null; }

        // Reached when no folder set lists the id.
        why = "Faugus doesn't list it anymore";
        return null;
    }

    /// <summary>How Faugus itself starts the game: faugus-launcher --game, through flatpak run when the game is
    /// listed in the Flatpak's folders.</summary>
    public static ProcessStartInfo? Launch(Game g, IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null)
    {
        if (!Is(g.Id)) return null;
        var id = g.Id[IdPrefix.Length..];
        // Used to look for a per-user Flatpak installation.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            foreach (var (data, _, cache) in folders ?? Folders())
            {
                var entry = Entries(data).FirstOrDefault(e => e.Id == id);
                if (entry == null)
                    continue;

                // Only the Flatpak folder set carries a cache, so a non-null cache means the game
                // is listed by the Flatpak. That is started through flatpak only, and the method
                // returns null if flatpak or the app isn't installed, never the native command.
                if (cache != null)
                {
                    // Needs flatpak on PATH and the app folder under either the system or the
                    // per-user Flatpak installation.
                    if (OnPath("flatpak") is not { } flatpak
                        || !new[] { "/var/lib/flatpak/app", Path.Combine(home, ".local", "share", "flatpak", "app") }
                            .Any(d => Directory.Exists(Path.Combine(d, Flatpak))))
                        return null;
                    return new ProcessStartInfo(flatpak,
                        new[] { "run", "--command=/app/bin/faugus-launcher", Flatpak, "--game", id })
                    {
                        WorkingDirectory = Path.GetDirectoryName(entry.Exe)
                    };
                }

                if (OnPath("faugus-launcher") is not { } command)
                    return null;

                return new ProcessStartInfo(command, new[] { "--game", id })
                {
                    WorkingDirectory = Path.GetDirectoryName(entry.Exe)
                };
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException) { }

        return null;
    }

    /// <summary>The title of another game Faugus lists that the variable v would also pick, or null.</summary>
    public static string? Twin(Game g, (string Name, string Value) v, out bool unread,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null)
    {
        // Only the first entry with the game's own id is skipped, across all folder sets; a later
        // entry with the same id, such as a second listing in the Flatpak set, counts as another
        // game.
        unread = false;
        string? id = Is(g.Id) ? g.Id[IdPrefix.Length..] : null;
        bool self = false;
        try
        {
            foreach (var (data, config, _) in folders ?? Folders())
            {
                var file = Path.Combine(data, "games.json");
                // A games.json that exists but doesn't parse as an array sets unread, so the
                // caller knows the answer may be incomplete; the search goes on.
                if (File.Exists(file) &&
                    HeroicSource.Json(file) is not { ValueKind: JsonValueKind.Array })
                    unread = true;
                foreach (var entry in Entries(data))
                {
                    if (entry.Id == id && !self)
                    {
                        self = true;
                        continue;
                    }

                    var exports = Env(entry, config);
                    // An entry matches when v is FAUGUSID with that entry's id, or v is among its
                    // Env variables, or, for an entry with a prefix on a Proton runner, v is among
                    // the variables LauncherPrefix.Exports derives for it.
                    if (v.Name != "FAUGUSID" || entry.Id != v.Value)
                    {
                        if (!exports.Contains(v))
                        {
                            if (entry.Prefix is not { Length: > 0 } prefix)
                                continue;
                            if (Runner(entry, config) is "Linux-Native" or "Steam"
                                || !LauncherPrefix.Exports(prefix, true, true, entry.Exe, null, exports).Contains(v))
                                continue;
                        }
                    }

                    return entry.Title;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException) { unread = true; }
        // Null means no other entry matched; unread says whether some file couldn't be read.
        return null;
    }

    /// <summary>
    /// Args comes from launch_arguments and feeds Env; GameArgs comes from game_arguments and goes
    /// to LauncherPrefix.
    /// </summary>
    internal sealed record Entry(string Id, string Title, string Exe, string? Prefix, string? Runner,
        string? Args = null, string? GameArgs = null);

    static List<Entry> Entries(string data)
    {
        var list = new List<Entry>();
        // A missing or non-array games.json yields an empty list.
        if (HeroicSource.Json(Path.Combine(data, "games.json")) is not { ValueKind: JsonValueKind.Array } games)
            return list;
        foreach (var p in games.EnumerateArray())
        {
            // An element is skipped when it isn't an object, its gameid fails SafeId, or its path
            // is empty; an empty title falls back to the id.
            if (p.ValueKind != JsonValueKind.Object) continue;
            var id = HeroicSource.Str(p, "gameid");
            if (id == null || !SafeId(id)) continue;
            var exe = HeroicSource.Str(p, "path");
            if (exe is not { Length: > 0 })
                continue;
            list.Add(new(id, HeroicSource.Str(p, "title") is { Length: > 0 } t ? t : id, Home(exe),
                HeroicSource.Str(p, "prefix") is { } prefix ? Home(prefix) : null,
                HeroicSource.Str(p, "runner"),
                HeroicSource.Str(p, "launch_arguments"),
                HeroicSource.Str(p, "game_arguments")));
        }

        return list;
    }

    /// <summary>
    /// Only a leading "~/" is expanded: "~/games/x.exe" becomes the profile folder plus
    /// "/games/x.exe"; "~" alone is left as it is.
    /// </summary>
    static string Home(string path) => path.StartsWith("~/", StringComparison.Ordinal)
        ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..]
        : path;

    /// <summary>The variables Faugus hands the game: the saved lines of envar.json, then the NAME=value words of
    /// the game's launch arguments with their quotes removed.</summary>
    static List<(string Name, string Value)> Env(Entry e, string config)
    {
        var list = new List<(string Name, string Value)>();
        // Each line is split at its first '=', both halves are trimmed, and lines with an empty
        // name are dropped: " A = b=c " gives ("A", "b=c").
        if (HeroicSource.Json(Path.Combine(config, "envar.json")) is { ValueKind: JsonValueKind.Array } saved)
            foreach (var line in saved.EnumerateArray())
                if (line.ValueKind == JsonValueKind.String
                    && line.GetString()!.Split('=', 2) is [var name, var value] && name.Trim() is { Length: > 0 })
                    list.Add((name.Trim(), value.Trim()));

        // The pattern keeps quoted runs inside one word: FOO="a b" -x BAR=1 %command% yields four
        // words, where -x is skipped for its leading '-' and %command% for having no '='.
        foreach (Match arg in Regex.Matches(e.Args ?? "", "(?:[^\\s'\"]+|'[^']*'|\"[^\"]*\")+"))
        {
            if (arg.Value.StartsWith('-') || arg.Value.Split('=', 2) is not [var name, var raw]
                || name is not { Length: > 0 })
                continue;

            // Quotes are removed and their contents kept, so FOO="a b" gives the value a b.
            var value = Regex.Replace(raw, "'([^']*)'|\"([^\"]*)\"", m => m.Groups[1].Value + m.Groups[2].Value);
            // The "~/" test looks at the raw text but expands the unquoted value: ~/'x y' becomes
            // the profile folder plus "/x y".
            list.Add((name, raw.StartsWith("~/", StringComparison.Ordinal) ? Home(value) : value));
        }

        return list;
    }

    /// <summary>Which runner Faugus starts the game with: the one the game picked, else the default runner in
    /// the Faugus settings.</summary>
    static string? Runner(Entry e, string config)
    {
        // Any value other than "Default", including null, is returned unchanged.
        if (e.Runner != "Default") return e.Runner;
        if (HeroicSource.Json(Path.Combine(config, "config.json")) is not { ValueKind: JsonValueKind.Object } settings)
            return null;
        // Trim removes quote marks around the saved runner name.
        return HeroicSource.Str(settings, "default-runner")?.Trim('"');
    }

    /// <summary>The directory of the runner's Proton: a full path, the system Proton-CachyOS, or a folder in
    /// Steam's compatibilitytools.d; it counts only if it holds the proton script.</summary>
    static string? Build(string runner)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        IEnumerable<string> candidates;
        if (Path.IsPathFullyQualified(runner))
            candidates = [runner];
        else switch (runner)
        {
            case "Proton-CachyOS (System)":
            {
                // Without XDG_DATA_DIRS, /usr/local/share and then /usr/share are searched for
                // steam/compatibilitytools.d/proton-cachyos-slr.
                var data = Environment.GetEnvironmentVariable("XDG_DATA_DIRS")
                           is { Length: > 0 } dirs
                    ? dirs : "/usr/local/share:/usr/share";
                candidates = data.Split(':', StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => Path.Combine(d, "steam", "compatibilitytools.d", "proton-cachyos-slr"));
                break;
            }
            // A name with a slash, a backslash, "." or ".." gets no candidates, so Build returns
            // null and never looks outside compatibilitytools.d.
            case var name when name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..":
                candidates = [];
                break;
            default:
                // Native Steam is tried before Flatpak Steam.
                candidates = new[] { Path.Combine(home, ".local", "share", "Steam"), Path.Combine(home, ".var", "app",
                        "com.valvesoftware.Steam", ".local", "share", "Steam") }
                    .Select(s => Path.Combine(s, "compatibilitytools.d", runner));
                break;
        }

        // Only the first existing directory is considered: if it lacks the proton script, Build
        // returns null even when a later candidate has it.
        return candidates.FirstOrDefault(Directory.Exists) is { } root
               && File.Exists(Path.Combine(root, "proton"))
            ? root
            : null;
    }

    /// <summary>
    /// Returns the first PATH directory that holds a file with that name; an unset or empty PATH
    /// gives null.
    /// </summary>
    internal static string? OnPath(string name)
        => (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries).Select(d => Path.Combine(d, name))
            .FirstOrDefault(File.Exists);
}
