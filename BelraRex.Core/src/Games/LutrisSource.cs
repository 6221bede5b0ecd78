// Windows games Lutris installed with its wine runner, read from Lutris's own install list.

using System.Runtime.InteropServices;

namespace BelraRex.Core.Games;

public sealed class LutrisSource : IGameSource, ILeavesOut
{
    public Store Store => Store.Other;
    public System.Func<string, bool> LeftOut { get; set; } = _ => false;
    public System.IProgress<string>? Log { get; set; }
    // tests only; null is every user
    private IReadOnlyList<(string Data, string Config, string? Cache)>? _folders;
    private string? _steamRoot;

    public const string IdPrefix = "lutris:";
    public const string Flatpak = "net.lutris.Lutris";

    // no game list is near this long; rows past it are ignored
    private const int MaxRows = 1 << 16;

    public static bool Is(string gameId) =>
        gameId.StartsWith(IdPrefix, StringComparison.Ordinal) && long.TryParse(gameId.AsSpan(IdPrefix.Length), out _);

    // every place Lutris keeps its data, its config and its cache: the host's own XDG paths, then
    // the Flatpak's sandbox
    public static IReadOnlyList<(string Data, string Config, string? Cache)> Folders(string? home = null)
    {
        static string Xdg(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name) ?? "";
            return v.Length > 0 && Path.IsPathRooted(v) ? v : fallback;
        }
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string fp = Path.Combine(home, ".var", "app", Flatpak);
        return [
            (Path.Combine(Xdg("XDG_DATA_HOME", Path.Combine(home, ".local", "share")), "lutris"),
             Path.Combine(Xdg("XDG_CONFIG_HOME", Path.Combine(home, ".config")), "lutris"), null),
            (Path.Combine(fp, "data", "lutris"), Path.Combine(fp, "config", "lutris"), Path.Combine(fp, "cache")),
        ];
    }

    public IReadOnlyList<Game> Discover()
    {
        var list = new List<Game>();
        string steam = _steamRoot ?? SteamSource.Root();
        foreach (var fd in _folders ?? Folders())
        {
            foreach (var r in Installed(fd.Data))
            {
                var g = GameOf(fd, r, steam, LeftOut, out var why);
                if (g is not null) list.Add(g);
                else if (why is not null) Log?.Report($"Lutris: {r.Name} isn't listed: {why}");
            }
        }
        // The same id can appear in both the host and Flatpak folders. The first one found wins,
        // and that is the host's.
        return list.DistinctBy(g => g.Id).ToList();
    }

    // the name of another Lutris game that would be started with the same launch variable, so the
    // two can't be told apart; null when there is none. <paramref name="unread"/> is set when a
    // database or a config couldn't be read, so the answer may be incomplete.
    public static string? Twin(Game g, (string Key, string Value) launch, out bool unread,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null, string? steamRoot = null)
    {
        unread = false;
        long? mine = Is(g.Id) ? long.Parse(g.Id.AsSpan(IdPrefix.Length)) : null;
        folders ??= Folders();
        // This is the data folder that lists this game. The self-exclusion applies only there. A
        // non-Lutris id leaves it null, so no row is skipped.
        string? home = mine is { } m ? folders.FirstOrDefault(f => Installed(f.Data).Any(r => r.Id == m)).Data : null;
        string? twin = null;
        foreach (var f in folders)
        {
            bool self = f.Data == home;
            var others = new List<(string, string, string)>(); // name, configpath, runner
            if (!Query(f.Data, "select id, name, directory, configpath, runner from games",
                st =>
                {
                    // A row is skipped only when it is this game's own id in the folder that lists
                    // it. The same id in another folder is another install and still counts.
                    if (twin is null && (!self || BelraRex.Core.App.D3DSCache.sqlite3_column_int64(st, 0) != mine))
                    {
                        string? n = Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 1));
                        string? d = Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 2));
                        // A name match counts even when the directory is empty. A directory match
                        // needs a non-empty directory, so two games with no directory never match
                        // on that.
                        if (launch is ("GAME_NAME", var a) && a == n || d is { Length: > 0 } && launch is ("GAME_DIRECTORY", var b) && b == d) { twin = n ?? d; return; }
                        // The candidate list is capped at MaxRows per folder, so a huge table
                        // can't make the config reads below unbounded.
                        if (others.Count < MaxRows)
                        {
                            string? cp = Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 3));
                            // Rows with a configpath holding a path separator, "." or ".." are
                            // left out, because configpath is joined into a file path.
                            if (cp is { Length: > 0 } && Safe(cp)) others.Add((n ?? cp, cp, Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 4)) ?? ""));
                        }
                    }
                })) unread = true;
            // A direct match in the table ends the search before any config files are read.
            if (twin is not null) return twin;
            foreach (var (name, cp, runner) in others)
            {
                try
                {
                    // This pass compares each game's system.env variables with the launch
                    // variable. That covers any runner, not only wine.
                    var yml = Config(f, cp);
                    if (yml is null) continue;
                    if (Env(f, Runner(f, runner), yml).Contains(launch)) return name;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                { unread = true; }
            }
            // This pass also takes in the variables LauncherPrefix.Exports adds, but only for
            // installed wine games whose prefix and build resolve.
            foreach (var r in Installed(f.Data))
            {
                if (self && r.Id == mine) continue;
                try
                {
                    var yml = Config(f, r.ConfigPath);
                    if (yml is null) continue;
                    // The Steam root is looked up at most once for all rows and folders.
                    var prefix = PrefixAt(f, yml, out _, steamRoot ??= SteamSource.Root());
                    if (prefix is null) continue;
                    if (LauncherPrefix.Exports(yml["game.prefix"], prefix.Proton, prefix.Umu, Exe(yml, r), null, prefix.Env ?? []).Contains(launch))
                        return r.Name;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                { unread = true; }
            }
        }
        return null;
    }

    // the variable Lutris sets that tells this game apart: its directory, else its name. Null with
    // a reason when Lutris no longer lists it.
    public static (string, string)? LaunchVariable(Game g, out string? why,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null)
    {
        why = null;
        if (!Is(g.Id)) return null;
        long id = long.Parse(g.Id.AsSpan(IdPrefix.Length));
        foreach (var f in folders ?? Folders())
        {
            var r = Installed(f.Data).FirstOrDefault(r => r.Id == id);
            if (r is null) continue;
            // The directory is preferred because it tells games apart better than a name, which
            // two games may share.
            return r.Directory is { Length: > 0 } d ? ("GAME_DIRECTORY", d) : ("GAME_NAME", r.Name);
        }
        why = "Lutris doesn't list it as installed anymore";
        return null;
    }

    internal sealed record Row(long Id, string Name, string ConfigPath, string? Directory);

    private static List<Row> Installed(string data)
    {
        var rows = new List<Row>();
        Query(data, "select id, name, configpath, directory from games where installed = 1 and runner = 'wine' "
            + "and configpath is not null", st =>
        {
            string? n = Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 1));
            if (rows.Count < MaxRows)
            {
                string? c = Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 2));
                if (c is { Length: > 0 } && Safe(c))
                    rows.Add(new(BelraRex.Core.App.D3DSCache.sqlite3_column_int64(st, 0), n ?? c, c,
                        Marshal.PtrToStringUTF8(BelraRex.Core.App.D3DSCache.sqlite3_column_text(st, 3))));
            }
        });
        return rows;
    }

    private static bool Safe(string name) =>
        name.IndexOfAny(['/', '\\']) < 0 && name is not ("." or "..");

    private static bool Query(string data, string sql, Action<nint> row)
    {
        string db = Path.Combine(data, "pga.db");
        try
        {
            // SQLite creates a file at open; a fresh install, where nothing has been added yet, is an
            // absent file and not a reason to treat the launcher's list as unreadable.
            if (!File.Exists(db)) return true;
            var fi = new FileInfo(db);
            // A symlinked or oversized database counts as unreadable, not empty, so callers know
            // the answer may be incomplete.
            if (fi.LinkTarget is not null || fi.Length > (64 << 20)) return false;
            // This open only checks that the file is a regular file. It is closed before SQLite
            // opens it by path.
            using (var f = GameFiles.OpenRegular(db))
            {
                if (f is null) return false;
            }
            return BelraRex.Core.App.D3DSCache.Query(db, sql, row);
        }
        catch (Exception e) when (e is DllNotFoundException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    private static Game? GameOf((string Data, string Config, string? Cache) f, Row r, string steamRoot,
        Func<string, bool>? leftOut, out string? why)
    {
        why = null;
        try
        {
            var yml = Config(f, r.ConfigPath);
            // LeftOut is checked against the exe path joined under its root before any file
            // search. This lets a left-out game drop out silently even when its exe no longer
            // resolves.
            if (yml is not null && (Under(yml, r) is { } root)
                && leftOut!(Path.Combine(root, yml["game.exe"].Replace('\\', '/')))) return null;
            if (yml is null || Exe(yml, r) is not { } exe)
            { why = "its Lutris config names no exe"; return null; }
            if (leftOut!(exe)) return null;
            // This returns after the left-out check, so a left-out non-exe gives no log line.
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            { why = $"{Path.GetFileName(exe)} isn't a Windows program"; return null; }
            if (SteamShortcutSource.StartProblem(steamRoot, exe) is { } dead)
            { why = dead; return null; }
            var m = ManualSource.Resolve(exe, false);
            // The resolved install dir and exe are checked again against Steam's start rules,
            // because Resolve can move them away from the configured exe.
            why = SteamShortcutSource.StartProblem(steamRoot, m.InstallDir)
                ?? SteamShortcutSource.StartProblem(steamRoot, m.Exe)
                ?? ManualSource.RootProblem(m.InstallDir, m.Exe, []);
            return why is not null ? null : new(IdPrefix + r.Id, r.Name, Store.Other, m.InstallDir, m.Exe);
        }
        catch (ArgumentException e) { why = e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        { why = e.Message; }
        catch (Exception e) when (e is not OperationCanceledException)
        { why = $"{e.GetType().Name}: {e.Message}"; }
        return null;
    }

    // the game's exe: an absolute "game.exe" as it stands, a relative one found under the directory
    // Under gives it
    private static string? Exe(Dictionary<string, string> yml, Row r)
    {
        // An empty or missing "game.exe" means no exe.
        string? exe = yml.GetValueOrDefault("game.exe") is { Length: > 0 } raw ? raw : null;
        if (exe is null) return null;
        if (Path.IsPathFullyQualified(exe)) return exe;
        return Under(yml, r) is { } root ? GameFiles.Find(root, exe) : null;
    }

    // the directory a relative exe is under: the record's own, else the prefix's. A relative name
    // under neither is refused.
    private static string? Under(Dictionary<string, string> yml, Row r) =>
        yml.GetValueOrDefault("game.exe") is not { Length: > 0 } raw || Path.IsPathFullyQualified(raw) ? null
        : r.Directory is { Length: > 0 } d && Path.IsPathFullyQualified(d) ? d
        : yml.GetValueOrDefault("game.prefix") is { } p && Path.IsPathFullyQualified(p) ? p
        : null;

    // the Wine prefix and build Lutris runs this game with; null with a reason when there is none
    public static LauncherPrefix? PrefixOf(Game g, out string? why,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders = null, string? steamRoot = null)
    {
        why = null;
        if (!Is(g.Id)) return null;
        long id = long.Parse(g.Id.AsSpan(IdPrefix.Length));
        try { return PrefixIn(id, out why, folders, steamRoot); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { why = $"Lutris's files couldn't be read: {e.Message}"; return null; }
    }

    private static LauncherPrefix? PrefixIn(long id, out string? why,
        IReadOnlyList<(string Data, string Config, string? Cache)>? folders, string? steamRoot)
    {
        why = null;
        foreach (var f in folders ?? Folders())
        {
            var r = Installed(f.Data).FirstOrDefault(r => r.Id == id);
            if (r is null) continue;
            var yml = Config(f, r.ConfigPath);
            if (yml is null) { why = "its Lutris config is gone"; return null; }
            return PrefixAt(f, yml, out why, steamRoot ?? SteamSource.Root());
        }
        why = "Lutris doesn't list it as installed anymore";
        return null;
    }

    // games/<configpath>.yml, under the data folder first, else under the config folder
    private static Dictionary<string, string>? Config((string Data, string Config, string? Cache) f, string configPath)
    {
        // The data folder's copy shadows the config folder's copy of the same file.
        string? p = new[] { Path.Combine(f.Data, "games", configPath + ".yml"),
            Path.Combine(f.Config, "games", configPath + ".yml") }.FirstOrDefault(File.Exists);
        return p is null ? null : Yaml(p);
    }

    private static LauncherPrefix? PrefixAt((string Data, string Config, string? Cache) f,
        Dictionary<string, string> yml, out string? why, string steamRoot)
    {
        why = null;
        if (yml.GetValueOrDefault("game.prefix") is not { Length: > 0 } pfx
            || !Path.IsPathFullyQualified(pfx))
        { why = "Lutris names no Wine prefix for it"; return null; }
        var runner = Runner(f, "wine");
        // The game's own wine.version overrides the runner's.
        string? ver = yml.GetValueOrDefault("wine.version") ?? runner.GetValueOrDefault("wine.version");
        if (ver is not { Length: > 0 })
        { why = "Lutris names no Wine version for it: pick one in its Runner options"; return null; }
        var build = Build(f.Data, ver, yml.GetValueOrDefault("wine.custom_wine_path")
            ?? runner.GetValueOrDefault("wine.custom_wine_path"), steamRoot);
        if (build is null) { why = $"its Wine version {ver} isn't installed where Lutris keeps its builds"; return null; }
        // The trailing separator is trimmed so a prefix path compares the same with or without a
        // final slash.
        return new("Lutris", Path.TrimEndingDirectorySeparator(pfx), build.Value.Runner, build.Value.Proton,
            f.Cache, Env(f, runner, yml), true, yml.GetValueOrDefault("game.args"));
    }

    // the runner config whose keys this game inherits; the game's own always win
    private static Dictionary<string, string> Runner((string Data, string Config, string? Cache) f, string runner)
    {
        // A runner name with a path separator, "." or ".." gives an empty config, not a path
        // outside runners/.
        string? p = runner is not { Length: > 0 } || !Safe(runner) ? null : new[] {
            Path.Combine(f.Data, "runners", runner + ".yml"),
            Path.Combine(f.Config, "runners", runner + ".yml") }.FirstOrDefault(File.Exists);
        return p is null ? new Dictionary<string, string>() : Yaml(p);
    }

    // the system.env keys Lutris sets: system.yml's, then the runner config's, then the game's own,
    // in that order
    private static List<(string Key, string Value)> Env((string Data, string Config, string? Cache) f,
        Dictionary<string, string> runner, Dictionary<string, string> yml)
    {
        // Only one system.yml is read, the data folder's if it exists.
        string? sys = new[] { Path.Combine(f.Data, "system.yml"), Path.Combine(f.Config, "system.yml") }.FirstOrDefault(File.Exists);
        var s = sys is null ? new Dictionary<string, string>() : Yaml(sys);
        // Later sources come later in the list, so a key set at several levels appears more than
        // once, with the game's own value last.
        return
        [
            ..from d in new[] { s, runner, yml }
              from v in d where v.Key.StartsWith("system.env.", StringComparison.Ordinal)
              select (v.Key["system.env.".Length..], v.Value),
        ];
    }

    // the Wine build a version names: the custom path, the first wine on PATH for "system", else a
    // proton tree or a wine bin in Lutris's runners or Steam's compatibility tools
    private static (string Runner, bool Proton)? Build(string data, string version, string? custom, string steamRoot)
    {
        // For "custom", the path is used only when it is absolute and exists. It counts as a plain
        // wine binary, not Proton.
        if (version == "custom")
            return custom is { Length: > 0 } c && Path.IsPathFullyQualified(c) && File.Exists(c)
                ? (c, false) : null;
        if (version == "system")
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => Path.Combine(d, "wine")).FirstOrDefault(File.Exists) is { } w ? (w, false) : null;
        // A version with a path separator, "." or ".." can't point outside the three build
        // folders.
        if (version.IndexOfAny(['/', '\\']) >= 0 || version is "." or "..") return null;
        foreach (string t in new[] { Path.Combine(data, "runners", "wine", version),
            Path.Combine(data, "runners", "proton", version), Path.Combine(steamRoot, "compatibilitytools.d", version) })
        {
            // A "proton" script marks a Proton tree and is returned as the tree. Otherwise
            // bin/wine is returned as the binary. The first folder that has either one wins.
            if (File.Exists(Path.Combine(t, "proton"))) return (t, true);
            if (File.Exists(Path.Combine(t, "bin", "wine"))) return (Path.Combine(t, "bin", "wine"), false);
        }
        return null;
    }

    // the subset of YAML these config files use: a top-level "key:", two-space nesting under it, and
    // a single-quoted, double-quoted or bare value. A line this doesn't match is skipped, and list
    // items are never read.
    internal static Dictionary<string, string> Yaml(string path)
    {
        var set = new Dictionary<string, string>(StringComparer.Ordinal);
        string? top = null, mid = null;
        // An unreadable or missing file parses as an empty map.
        foreach (var raw in (SteamSource.Small(path) ?? "").Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
            if (line[0] is var c && !char.IsWhiteSpace(c))
            {
                mid = null;
                // a top-level key that opens a nested block is exactly "key:"; "key: value" is never
                // the nesting parent
                top = line.EndsWith(':') && !line.Contains(' ') ? line[..^1] : null;
                continue;
            }
            // Only spaces count toward the indent, so a tab-indented line gets a depth that
            // matches neither 2 nor 4 and is skipped.
            int i = line.Length - line.TrimStart(' ').Length;
            if (i == 2)
                mid = line.EndsWith(':') && !line[2..].Contains(' ') ? line[2..^1] : null;
            // A four-space key is kept only under a nested "key:" parent, so "game:" then "  exe:
            // a.exe" gives "game.exe", and "wine:" then "  overrides:" then "    d3d9: n" gives
            // "wine.overrides.d3d9". Anything deeper, or a list item, is dropped.
            if (top is not null && (i == 2 || i == 4 && mid is not null) && !line.TrimStart().StartsWith('-')
                && line.IndexOf(": ", StringComparison.Ordinal) is { } at and >= 0
                && line[(at + 2)..].Trim() is { } v)
            {
                // Single quotes unescape '' to ', and double quotes unescape \" and \\. A value
                // with unmatched quotes is kept as it stands, quotes included.
                if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') v = v[1..^1].Replace("''", "'");
                else if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
                // A key seen twice keeps its last value.
                set[i == 2 ? top + "." + line[i..at] : top + "." + mid + "." + line[i..at]] = v;
            }
        }
        return set;
    }
}
