namespace BelraRex.Core.Games;

using System.Text.Json;

/// <summary>Epic, GOG, Amazon and sideloads whose launcher is Heroic. Discovered from its own
/// installed lists rather than the store's.</summary>
public sealed class HeroicSource(HeroicSource.Runner runner, string? root = null, Func<string, bool>? leftOut = null,
    IReadOnlyList<string>? folders = null) : IGameSource, ILeavesOut
{
    // Heroic's Flatpak application ID.
    public const string Flatpak = "com.heroicgameslauncher.hgl";

    /// <summary>Which backend installed it: legendary for Epic, gogdl for GOG, nile for Amazon
    /// Games, or a game added to Heroic by hand.</summary>
    public enum Runner { Legendary, Gog, Nile, Sideload }

    /// <summary>Every runner, in the order their files are read.</summary>
    public static readonly Runner[] Runners = [Runner.Legendary, Runner.Gog, Runner.Nile, Runner.Sideload];

    /// <summary>
    /// Only Legendary games are tagged as Epic. GOG, Amazon and sideloads all report Other.
    /// </summary>
    public Store Store => runner is Runner.Legendary ? Store.Epic : Store.Other;

    public static IReadOnlyList<string> Folders(string? home = null)
    {
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string
            // Heroic stores its files under the XDG config home, which is ~/.config unless it
            // has been set otherwise.
            config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg &&
                Path.IsPathRooted(xdg) ? xdg : Path.Combine(home, ".config"),
            // The Flatpak build keeps the same files inside its sandbox's data folder.
            local = Path.Combine(home, ".var", "app", Flatpak, "config", "heroic");
        // The order matters: the XDG config copy comes before the Flatpak copy, and callers stop
        // at the first folder that lists a game.
        return [Path.Combine(config, "heroic"), local];
    }

    /// <summary>
    /// By default nothing is left out.
    /// </summary>
    public System.Func<string, bool> LeftOut { get; set; } = leftOut ?? (_ => false);

    /// <summary>Which backend a game came from, by its ID prefix.</summary>
    public static Runner? RunnerOf(string gameId) => gameId switch
    {
        _ when gameId.StartsWith("epic:", StringComparison.Ordinal) => Runner.Legendary,
        _ when gameId.StartsWith("gog:", StringComparison.Ordinal) => Runner.Gog,
        _ when gameId.StartsWith("amazon:", StringComparison.Ordinal) => Runner.Nile,
        _ when gameId.StartsWith("heroic:", StringComparison.Ordinal) => Runner.Sideload,
        _ => null,
    };

    public static bool Sideload(string gameId) => RunnerOf(gameId) is Runner.Sideload;

    /// <summary>
    /// Any runner not named here falls to the last arm, so Nile is the default.
    /// </summary>
    public static string RunnerName(Runner r) => r switch { Runner.Legendary => "legendary", Runner.Gog => "gog",
        Runner.Sideload => "sideload", _ => "nile" };

    private static string IdPrefix(Runner r) => r switch { Runner.Legendary => "epic:", Runner.Gog => "gog:",
        Runner.Sideload => "heroic:", _ => "amazon:" };

    public IReadOnlyList<Game> Discover()
    {
        List<Game> found = [];
        string steam = root ?? SteamSource.Root();
        foreach (string? folder in folders ?? Folders())
            foreach ((string id, string title, string install, string? exe, string? version)
                in Installed(folder, runner, (_, install) => LeftOut(install)))
                try
                {
                    // A sideload's executable is resolved first, and that can replace both the
                    // folder and the file.
                    string directory = install;
                    string? file = exe;
                    if (runner == Runner.Sideload && file is not null)
                    {
                        ManualEntry entry = ManualSource.Resolve(file);
                        // A sideload whose resolved location fails the root check loses its
                        // executable. The following test then drops it.
                        if (ManualSource.RootProblem(entry.InstallDir, entry.Exe, []) is null)
                            (directory, file) = (entry.InstallDir, entry.Exe);
                        else file = null;
                    }
                    // The executable must exist, end in .exe, and lie inside the install folder.
                    // Neither path may be refused by the Steam start check.
                    if (Directory.Exists(directory) && file is not null && File.Exists(file) &&
                        file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                        GameFiles.Inside(directory, file) &&
                        SteamShortcutSource.StartProblem(steam, directory) is null &&
                        SteamShortcutSource.StartProblem(steam, file) is null)
                        found.Add(new(IdPrefix(runner) + id, title, Store, Path.TrimEndingDirectorySeparator(directory),
                            file, version));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                    or NotSupportedException)
                { }
                catch (Exception e) when (e is not OperationCanceledException)
                { GameFiles.Skip("Heroic", IdPrefix(runner) + id, e); }
        // Earlier folders win on duplicate IDs. The XDG config copy is read before the Flatpak
        // one, as Folders returns them.
        return found.DistinctBy(g => g.Id).ToList();
    }

    /// <summary>Every install one runner lists: app name, title, install folder, executable and
    /// version. <paramref name="any"/> also admits entries for other platforms and sideloads
    /// marked uninstalled; <paramref name="unread"/> is called when a list can't be read.</summary>
    private static List<(string Id, string Title, string Install, string? Exe, string? Version)>
        Installed(string folder, Runner runner, Func<string, string, bool> skip, bool any = false,
            Action? unread = null)
    {
        List<(string Id, string Title, string Install, string? Exe, string? Version)> found = [];
        try
        {
            string file = runner switch
            {
                Runner.Legendary => Path.Combine(folder, "legendaryConfig", "legendary", "installed.json"),
                Runner.Gog => Path.Combine(folder, "gog_store", "installed.json"),
                Runner.Nile => Path.Combine(folder, "nile_config", "nile", "installed.json"),
                _ => Path.Combine(folder, "sideload_apps", "library.json"),
            };
            bool present = File.Exists(file);
            // A missing file and one that won't parse both give null. The present flag tells the
            // two apart.
            JsonElement? json = Json(file);
            // A list that exists but won't parse is reported rather than read as empty.
            if (present && json is null) unread?.Invoke();
            switch (runner)
            {
                // The file maps each app name to its entry, so an app name appears only once per
                // list.
                case Runner.Legendary when json is { ValueKind: JsonValueKind.Object } eps: // id -> entry
                    foreach (JsonProperty ep in eps.EnumerateObject())
                        try
                        {
                            // DLC is never listed. Without any, only entries whose platform is
                            // exactly "Windows" count.
                            if (ep.Value.ValueKind == JsonValueKind.Object && !True(ep.Value, "is_dlc") &&
                                (any || Str(ep.Value, "platform") == "Windows") &&
                                Str(ep.Value, "install_path") is { } path && !skip(ep.Name, path))
                                found.Add((ep.Name, Str(ep.Value, "title") ?? ep.Name, path,
                                    // With no executable named, one is looked for in the install.
                                    GameFiles.FindExe(path, Str(ep.Value, "executable") is { Length: > 0 } name ? name : null, null), Str(ep.Value, "version")));
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { GameFiles.Skip("Heroic", "epic:" + ep.Name, e); }
                    break;
                case Runner.Gog when json is { ValueKind: JsonValueKind.Object } g &&
                    g.TryGetProperty("installed", out JsonElement list) && list.ValueKind == JsonValueKind.Array:
                    foreach (JsonElement entry in list.EnumerateArray())
                        try
                        {
                            // `installed` also lists DLC; the platform is matched without regard
                            // to case.
                            if (entry.ValueKind == JsonValueKind.Object && !True(entry, "is_dlc") &&
                                (any || "windows".Equals(Str(entry, "platform"), StringComparison.OrdinalIgnoreCase)) &&
                                Str(entry, "appName") is { } appName && Str(entry, "install_path") is { } path &&
                                !skip(appName, path))
                            {
                                // A goggame-<appName>.info in the install, where present, gives
                                // the title, executable and version.
                                string info = GameFiles.Find(path, $"goggame-{appName}.info"),
                                    title = GameFiles.FolderName(path);
                                string? exe = null, ver = Str(entry, "version");
                                // Values from the .info file replace the title, executable and
                                // version. If it fails to parse, the folder name and list values
                                // stay.
                                if (File.Exists(info) && SteamSource.Small(info) is { } infoJson)
                                    try { (title, exe, ver) = GogSource.ParseInfo(infoJson, path, title); }
                                    catch (Exception e) when (e is JsonException or InvalidOperationException) { }
                                // The executable from .info wins. Otherwise the one named in the
                                // list is looked for, or any exe if none is named.
                                found.Add((appName, title, path, exe ?? GameFiles.FindExe(path, Str(entry, "executable") is { Length: > 0 } name ? name : null, null), ver));
                            }
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { GameFiles.Skip("Heroic", file, e); }
                    break;
                case Runner.Nile when json is { ValueKind: JsonValueKind.Array } games:
                    // installed.json stores no name, only a game ID: titles come from Nile's
                    // library.json.
                    Dictionary<string, string> titles = [];
                    // A duplicate product ID keeps its first title. A game missing from
                    // library.json is titled by its folder name.
                    if (Json(Path.Combine(folder, "nile_config", "nile", "library.json")) is { ValueKind: JsonValueKind.Array } library)
                        foreach (JsonElement e in library.EnumerateArray())
                            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("product", out JsonElement product) &&
                                product.ValueKind == JsonValueKind.Object &&
                                Str(product, "id") is { } id && Str(product, "title") is { } title)
                                titles.TryAdd(id, title);
                    foreach (JsonElement entry in games.EnumerateArray())
                        try
                        {
                            if (entry.ValueKind != JsonValueKind.Object ||
                                Str(entry, "id") is not { } id || Str(entry, "path") is not { } path ||
                                skip(id, path))
                                continue;
                            found.Add((id, titles.GetValueOrDefault(id) ?? GameFiles.FolderName(path), path,
                                GameFiles.FindExe(path, FuelCommand(path), null), Str(entry, "version")));
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { GameFiles.Skip("Heroic", file, e); }
                    break;
                case Runner.Sideload when json is { ValueKind: JsonValueKind.Object } sideloads &&
                    sideloads.TryGetProperty("games", out JsonElement sideLoaded) && sideLoaded.ValueKind == JsonValueKind.Array:
                    // Games added to Heroic by hand: the executable is recorded as an absolute path.
                    foreach (JsonElement entry in sideLoaded.EnumerateArray())
                        try
                        {
                            // An entry counts as installed unless is_installed is false.
                            if (entry.ValueKind == JsonValueKind.Object &&
                                (any || !entry.TryGetProperty("is_installed", out JsonElement installedFlag) ||
                                    installedFlag.ValueKind != JsonValueKind.False) &&
                                Str(entry, "app_name") is { } app &&
                                entry.TryGetProperty("install", out JsonElement install) && install.ValueKind == JsonValueKind.Object &&
                                Str(install, "platform") is { } platform &&
                                (any || platform.Equals("windows", StringComparison.OrdinalIgnoreCase) ||
                                    platform.Equals("win32", StringComparison.OrdinalIgnoreCase)) &&
                                Str(install, "executable") is { Length: > 0 } win &&
                                Path.IsPathFullyQualified(win))
                            {
                                // An absolute folder_name wins. Otherwise the folder holding the
                                // executable is used, which is never null for a fully qualified
                                // path.
                                string named = Str(entry, "folder_name") is { Length: > 0 } fromEntry &&
                                    Path.IsPathFullyQualified(fromEntry) ? fromEntry : Path.GetDirectoryName(win)!;
                                if (!skip(app, named)) found.Add((app, Str(entry, "title") is { Length: > 0 } name ? name :
                                    GameFiles.FolderName(named), named, win, null));
                            }
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { GameFiles.Skip("Heroic", file, e); }
                    break;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { unread?.Invoke(); }
        // Only app names that are safe to use in a path are kept.
        return found.Where(f => SafeApp(f.Id)).ToList();
    }

    /// <summary>No separator, no dot dot, nothing a shell or the filesystem would give any
    /// meaning to beyond what it means on its own.</summary>
    private static bool SafeApp(string app) =>
        app is { Length: > 0 and <= 128 } && app is not "." and not ".." &&
        app.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>The Main command an install's fuel.json names, if any.</summary>
    private static string? FuelCommand(string install)
    {
        if (Json(GameFiles.Find(install, "fuel.json")) is not { ValueKind: JsonValueKind.Object } fuel ||
            !fuel.TryGetProperty("Main", out JsonElement main) || main.ValueKind != JsonValueKind.Object)
            return null;
        return Str(main, "Command");
    }

    /// <summary>The Wine or Proton prefix Heroic would run this game in, or null with the reason
    /// in <paramref name="why"/>.</summary>
    public static LauncherPrefix? PrefixOf(Game g, out string? why, string? home = null)
    {
        why = null;
        // IDs without a known prefix get no reason, only null.
        if (RunnerOf(g.Id) is not Runner runner) return null;
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string app = g.Id[IdPrefix(runner).Length..];
        string data = Path.Combine(home, ".var", "app", Flatpak);
        try
        {
            foreach (string folder in Folders(home))
            {
                // The skip filter rejects every other app name before its executable is searched
                // for. Only this game's entry costs a folder scan.
                if (!Installed(folder, runner, (other, _) => other != app).Any(i => i.Id == app)) continue;
                // The cache folder is only given for the Flatpak copy of Heroic's files. The
                // prefix test uses "/" literally, so it matches POSIX paths only.
                string? cache = folder.StartsWith(data + "/", StringComparison.Ordinal)
                    ? Path.Combine(data, "cache") : null;
                Func<string, JsonElement?> setting = Settings(folder, app);
                // A game never started from Heroic has no prefix recorded.
                if (WinePrefixOf(setting, home) is not { Length: > 0 } prefix || !Path.IsPathFullyQualified(prefix))
                { why = "Heroic names no Wine prefix for it: start it once from Heroic"; return null; }
                if (setting("wineVersion") is not { ValueKind: JsonValueKind.Object } wineVersion ||
                    Str(wineVersion, "bin") is not { Length: > 0 } bin || Str(wineVersion, "type") is not { } type)
                { why = "Heroic names no Wine or Proton for it: pick one in its settings"; return null; }
                // Single quotes are removed anywhere in the path, not only at the ends.
                bin = bin.Replace("'", "");
                List<(string, string)> env = Env(setting);
                bool umu = Umu(folder, setting, home);
                if (type is "wine" or "proton") return new LauncherPrefix("Heroic",
                    Path.TrimEndingDirectorySeparator(prefix), type == "proton" ? Path.GetDirectoryName(bin)! : bin,
                    type == "proton", cache, env, umu,
                    setting("launcherArgs") is { ValueKind: JsonValueKind.String } a ? a.GetString() : null);
                why = $"Heroic runs it on {Str(wineVersion, "name") ?? type}, which is neither a Wine nor a Proton";
                return null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { why = "Heroic's files couldn't be read: " + e.Message; return null; }
        // This is reached when no folder lists the game for its runner any more.
        why = "Heroic doesn't list it as installed anymore";
        return null;
    }

    /// <summary>A game's own Heroic settings, falling back to the defaults that apply to every
    /// game.</summary>
    private static System.Func<string, JsonElement?> Settings(string folder, string app)
    {
        JsonElement? game = Json(Path.Combine(folder, "GamesConfig", app + ".json")) is
            { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(app, out JsonElement s) && s.ValueKind == JsonValueKind.Object ? s : null;
        JsonElement? defaults = Json(Path.Combine(folder, "config.json")) is
            { ValueKind: JsonValueKind.Object } d && d.TryGetProperty("defaultSettings", out JsonElement g) && g.ValueKind == JsonValueKind.Object ? g : null;
        // Each key falls back to the defaults on its own. A game file that sets only winePrefix
        // still takes wineVersion from config.json.
        return name => game is { } s && s.TryGetProperty(name, out JsonElement v) ? v
            : defaults is { } g && g.TryGetProperty(name, out JsonElement dv) ? dv : null;
    }


    /// <summary>A game's Wine prefix, with a leading `~` expanded against the given home.</summary>
    private static string? WinePrefixOf(System.Func<string, JsonElement?> setting, string home)
    {
        if (setting("winePrefix") is not { ValueKind: JsonValueKind.String } w || w.GetString() is not { } prefix)
            return null;
        // Only the first character is replaced. For example, "~/Games/p" with home "/home/u" gives
        // "/home/u/Games/p". A value like "~user/p" becomes "/home/uuser/p".
        return prefix.StartsWith('~') ? home + prefix[1..] : prefix;
    }

    /// <summary>The environment variable and value that tie a running process to this game:
    /// HEROIC_APP_NAME for store games, and for sideloads the install path or prefix that Heroic
    /// hands the Wine or Proton it runs them on.</summary>
    public static (string Variable, string Value)? LaunchVariable(Game g, out string? why,
        string? home = null)
    {
        why = null;
        if (RunnerOf(g.Id) is not Runner runner) return null;
        string app = g.Id[IdPrefix(runner).Length..];
        // Store games need no settings, because Heroic exports their app name directly.
        if (runner != Runner.Sideload) return ("HEROIC_APP_NAME", app);
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // This is called first so that a sideload with no usable prefix returns PrefixOf's reason.
        if (PrefixOf(g, out why, home) is not { } via) return null;
        try
        {
            foreach (string folder in Folders(home))
            {
                var entry = Installed(folder, runner, (other, _) => other != app).FirstOrDefault(i => i.Id == app);
                // A default tuple has a null Id, which means this folder doesn't list the app.
                if (entry.Id is null) continue;
                // Under umu, the install path comes from the game's own environment entry, with
                // the last one winning. If that is missing it falls back to the parent of the
                // recorded executable. For example, "/g/x/run.exe" gives "/g/x".
                if (via.Proton && via.Umu)
                    return via.Env?.LastOrDefault(e => e.Item1 == "STEAM_COMPAT_INSTALL_PATH") is ({ } _, { Length: > 0 } dir)
                        ? ("STEAM_COMPAT_INSTALL_PATH", dir)
                        : entry.Exe is { } exe ? ("STEAM_COMPAT_INSTALL_PATH", PathlibParent(exe)) : null;
                // Without umu, the prefix itself ties the process to the game. Proton reads it as
                // STEAM_COMPAT_DATA_PATH and Wine as WINEPREFIX.
                return WinePrefixOf(Settings(folder, app), home) is { } prefix
                    ? (via.Proton ? "STEAM_COMPAT_DATA_PATH" : "WINEPREFIX", prefix)
                    : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { why = "Heroic's files couldn't be read: " + e.Message; return null; }
        why = "Heroic doesn't list it as installed anymore";
        return null;
    }

    /// <summary>The title of another Heroic game that would export the same launch variable, if
    /// any. <paramref name="unread"/> is set where a list couldn't be read, so the answer may be
    /// incomplete.</summary>
    public static string? Twin(Game g, (string Variable, string Value) v, out bool unread,
        string? home = null)
    {
        unread = false;
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Runner? runner = RunnerOf(g.Id);
        string? app = runner is { } r ? g.Id[IdPrefix(r).Length..] : null;
        bool bad = false;
        try
        {
            IReadOnlyList<string> all = Folders(home);
            // This is the first folder that lists this game for its own runner. It is null when
            // the ID has no known prefix, and then no entry is skipped.
            string? mine = runner is { } own ? all.FirstOrDefault(f => Installed(f, own,
                (other, _) => other != app).Any(i => i.Id == app)) : null;
            foreach (string folder in all) foreach (Runner n in Runners)
                foreach ((string other, string title, string install, string? exe, _)
                    in Installed(folder, n, (_, _) => false, any: true, unread:
                        () => bad = true))
                {
                    // Only the game's own entry, in the folder where it was found, is passed over.
                    // The same app name listed in the other folder is still checked and can be
                    // reported as a twin.
                    if (folder == mine && n == runner && other == app) continue;
                    if (Exports(folder, n, other, install, exe, home).Contains(v)) return title;
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bad = true; }
        // This is only reached when no twin was found. An early return leaves unread false even if
        // some list failed before it.
        unread = bad;
        return null;
    }

    /// <summary>Every variable Heroic would export when launching this game.</summary>
    private static List<(string Variable, string Value)> Exports(string folder, Runner runner, string app,
        string install, string? exe, string home)
    {
        System.Func<string, JsonElement?> setting = Settings(folder, app);
        List<(string, string)> env = Env(setting);
        // Sideloads get no HEROIC_APP_NAME. Their only identifying variables come from the prefix
        // and environment.
        List<(string, string)> vars = runner == Runner.Sideload ? []
            : [("HEROIC_APP_NAME", app)];
        // If no prefix is set, or the runner type is neither wine nor proton, only the per-game
        // environment is exported.
        if (WinePrefixOf(setting, home) is { } prefix)
            if (setting("wineVersion") is { ValueKind: JsonValueKind.Object } wineVersion &&
                Str(wineVersion, "type") is "wine" or "proton")
                vars.AddRange(LauncherPrefix.Exports(prefix, Str(wineVersion, "type") == "proton",
                    Umu(folder, setting, home), exe,
                    runner == Runner.Sideload ? null : install, env));
            else vars.AddRange(env);
        else vars.AddRange(env);
        return vars;
    }

    /// <summary>Heroic's per-game environment, a list of key/value objects; a value wrapped in
    /// double quotes loses them.</summary>
    private static List<(string, string)> Env(System.Func<string, JsonElement?> setting)
    {
        // This property name must match the key in Heroic's settings files exactly, as written.
        if (setting("enviromentOptions") is not { ValueKind: JsonValueKind.Array } a) return [];
        return a.EnumerateArray()
            .Where(o => o.ValueKind == JsonValueKind.Object &&
                Str(o, "key") is { Length: > 0 })
            .Select(o =>
            {
                string? key = Str(o, "key"), value = Str(o, "value");
                // Trim removes every quote at both ends, so "\"\"x\"\"" gives x and a lone "\""
                // gives an empty string. A value without quotes on both ends is kept as written,
                // and a missing value becomes empty.
                return (key!, value is { Length: > 0 } v && v[0] == '"' && v[^1] == '"' ? v.Trim('"') :
                    Str(o, "value") ?? "");
            })
            .ToList();
    }

    /// <summary>Whether Heroic would run this game's Proton through umu: never where it is
    /// disabled, and for the Flatpak build only where its umu runtime is present.</summary>
    private static bool Umu(string folder, System.Func<string, JsonElement?> setting, string home) =>
        setting("disableUMU") is not { ValueKind: JsonValueKind.True } &&
        (folder.StartsWith(Path.Combine(home, ".var", "app", Flatpak) + "/", StringComparison.Ordinal)
            ? File.Exists(Path.Combine(folder, "tools", "runtimes", "umu", "umu_run.py"))
            : true);

    /// <summary>Python's Path.parent of an absolute POSIX path: the last segment dropped,
    /// keeping a leading "//" the way pathlib does.</summary>
    internal static string PathlibParent(string path)
    {
        // Exactly two leading slashes are kept as "//", matching pathlib. Three or more collapse
        // to a single "/".
        string anchor = path.StartsWith("//", StringComparison.Ordinal) &&
            !path.StartsWith("///", StringComparison.Ordinal) ? "//" : "/";
        List<string> segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToList();
        // Drops the last segment and rebuilds from the anchor. For example, "/games/x/game.exe"
        // gives "/games/x", "//srv/a/b.exe" gives "//srv/a", and "/" or "/a" gives "/". Empty and
        // "." segments vanish, so "/a//./b" gives "/a".
        return anchor + string.Join('/', segments.Take(Math.Max(0, segments.Count - 1)));
    }

    internal static JsonElement? Json(string path)
    {
        if (!File.Exists(path) || SteamSource.Small(path) is not { } text) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            // The root is cloned because the document is disposed on return.
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only JSON strings count. Numbers, booleans and null give null.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Whether the property is the JSON literal true.</summary>
    private static bool True(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}
