using System.Globalization;

namespace BelraRex.Core.Games;

/// <summary>
/// The Steam client's own games, read from its libraries' <c>libraryfolders.vdf</c> and
/// <c>appmanifest_*.acf</c>; and where the client, its libraries, its accounts and its Proton
/// choices are, for the other sources.
/// </summary>
public sealed class SteamSource : IGameSource, ILeavesOut
{
    /// <summary>What every Steam game's id starts with, before its appid.</summary>
    public const string IdPrefix = "steam:";

    /// <summary>The biggest file <see cref="Small"/> reads.</summary>
    internal const int MaxBytes = 16 << 20;

    /// <summary>A library's games folder, as it sits inside a game's path, and the library's own part of it.</summary>
    public static readonly string AppsPart = Path.DirectorySeparatorChar + "steamapps",
        CommonPart = AppsPart + Path.DirectorySeparatorChar + "common" + Path.DirectorySeparatorChar;

    /// <summary>The client this reads, or null for this machine's own.</summary>
    private readonly string? root;

    public SteamSource(string? root = null) => this.root = root;

    public Store Store => Store.Steam;

    /// <summary>A game whose install folder this returns true for is never listed. By default
    /// nothing is left out.</summary>
    public Func<string, bool> LeftOut { get; set; } = _ => false;

    /// <summary>Where each game that can't be listed is said, set by a frontend.</summary>
    public IProgress<string>? Log { get; set; }

    /// <summary>
    /// One per installed app of every library: its folder under <c>steamapps/common</c> must hold a
    /// Windows program. Tools, Linux builds and games not fully installed are left out.
    /// </summary>
    public IReadOnlyList<Game> Discover()
    {
        var found = new List<Game>();
        foreach (var library in Libraries(root ?? Root()))
        {
            List<string> manifests;
            try { manifests = [.. Directory.EnumerateFiles(Path.Combine(library, "steamapps"), "appmanifest_*.acf").Order(GameFiles.PathOrder)]; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var acf in manifests)
            {
                try
                {
                    if (Vdf.Parse(Small(acf))?.Get("AppState") is not { } app
                        || app.Str("appid") is not { } id || !uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        || app.Str("installdir") is not { Length: > 0 } sub || sub.IndexOfAny(['/', '\\']) >= 0 || sub is "." or "..")
                        continue;
                    var name = app.Str("name") is { Length: > 0 } n ? n : sub;
                    // StateFlags bit 4 is "fully installed"; one being downloaded or updated has
                    // other bits beside it but keeps that one once it was installed.
                    if (!long.TryParse(app.Str("StateFlags"), out var flags) || (flags & 4) == 0) continue;
                    var dir = GameFiles.Find(Path.Combine(library, "steamapps", "common"), sub);
                    if (LeftOut(dir)) continue;
                    if (!Directory.Exists(dir)) { Log?.Report($"Steam: {name} isn't listed: its folder {dir} is missing"); continue; }
                    if (GameFiles.FindExe(dir) is not { } exe) { Log?.Report($"Steam: {name} isn't listed: it has no Windows program"); continue; }
                    found.Add(new Game(IdPrefix + id, name, Store.Steam, dir, exe, app.Str("buildid")));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                { GameFiles.Skip("Steam", acf, e); }
            }
        }
        // A library listed twice, or an app in two libraries: the first one found is kept.
        return found.DistinctBy(g => g.Id).ToList();
    }

    /// <summary>The appid of a Steam game's id; null for any other id.</summary>
    public static uint? AppId(string gameId) =>
        gameId.StartsWith(IdPrefix, StringComparison.Ordinal)
        && uint.TryParse(gameId.AsSpan(IdPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var app) ? app : null;

    /// <summary>
    /// The Steam client's folder: the registry's on Windows, else the first of the usual places that
    /// exists (native, the <c>~/.steam</c> links, the Flatpak's). Always a full path, the native one
    /// when Steam isn't installed.
    /// </summary>
    public static string Root()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string { Length: > 0 } s
                ? Path.GetFullPath(s)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] all = [Path.Combine(home, ".local", "share", "Steam"), Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".steam", "root"), Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam")];
        return all.FirstOrDefault(d => Directory.Exists(Path.Combine(d, "steamapps"))) ?? all[0];
    }

    /// <summary>The client's own library, then every other one <c>libraryfolders.vdf</c> lists;
    /// only the client's own when the file is missing or unreadable. Never throws.</summary>
    public static IEnumerable<string> Libraries(string root)
    {
        var all = new List<string> { root };
        try
        {
            var text = Small(Path.Combine(root, "steamapps", "libraryfolders.vdf")) ?? Small(Path.Combine(root, "config", "libraryfolders.vdf"));
            if (Vdf.Parse(text)?.Get("libraryfolders") is { } folders)
                foreach (var (_, value) in folders.Items)
                    if ((value as Vdf)?.Str("path") is { Length: > 0 } p && Path.IsPathFullyQualified(p))
                        all.Add(p);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        return all.Select(Path.TrimEndingDirectorySeparator).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The compatibility tool (a Proton's name) <c>config/config.vdf</c> maps this appid to; with
    /// <paramref name="userOnly"/> false, the client's default for every title counts too. Null when
    /// it names none.
    /// </summary>
    public static string? CompatTool(string root, uint app, bool userOnly)
    {
        var map = Vdf.Parse(Small(Path.Combine(root, "config", "config.vdf")))
            ?.Get("InstallConfigStore")?.Get("Software")?.Get("Valve")?.Get("Steam")?.Get("CompatToolMapping");
        var id = app.ToString(CultureInfo.InvariantCulture);
        return map?.Get(id)?.Str("name") is { Length: > 0 } own ? own
            : !userOnly && map?.Get("0")?.Str("name") is { Length: > 0 } all ? all : null;
    }

    /// <summary>The account id (SteamID64 less its base) of the account <c>config/loginusers.vdf</c>
    /// marks as the most recent; null when none is.</summary>
    public static uint? RecentAccount(string root)
    {
        if (Vdf.Parse(Small(Path.Combine(root, "config", "loginusers.vdf")))?.Get("users") is not { } users) return null;
        foreach (var (key, value) in users.Items)
            if ((value as Vdf)?.Str("MostRecent") == "1" && ulong.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && id > 76561197960265728UL && id - 76561197960265728UL <= uint.MaxValue)
                return (uint)(id - 76561197960265728UL);
        return null;
    }

    /// <summary>A launcher's text file, or null when it is missing, bigger than <see cref="MaxBytes"/>
    /// or can't be read.</summary>
    public static string? Small(string path)
    {
        try
        {
            using var f = GameFiles.OpenRegular(path);
            if (f is null || f.Length > MaxBytes) return null;
            using var r = new StreamReader(f);
            return r.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// One object of Valve's text KeyValues: quoted (or bare) keys, each followed by a quoted value or
    /// a braced object; <c>//</c> comments; keys matched ignoring case, the first of a repeated key kept.
    /// </summary>
    internal sealed class Vdf
    {
        public readonly List<(string Key, object Value)> Items = [];

        public Vdf? Get(string key) => Items.FirstOrDefault(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as Vdf;

        public string? Str(string key) => Items.FirstOrDefault(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as string;

        /// <summary>The whole text as one object; null for no text or a malformed one.</summary>
        public static Vdf? Parse(string? text)
        {
            if (text is null) return null;
            var at = 0;
            try { return Read(text, ref at, 0); }
            catch (FormatException) { return null; }
        }

        private static Vdf Read(string s, ref int at, int depth)
        {
            if (depth > 64) throw new FormatException("nested too deep");
            var o = new Vdf();
            while (Token(s, ref at, out var quoted) is { } key)
            {
                if (key == "}" && !quoted) return o;
                if (key == "{" && !quoted) throw new FormatException("an object without a key");
                var value = Token(s, ref at, out quoted) ?? throw new FormatException("a key without a value");
                if (value == "{" && !quoted) o.Items.Add((key, Read(s, ref at, depth + 1)));
                else if (value == "}" && !quoted) throw new FormatException("a key without a value");
                else o.Items.Add((key, value));
            }
            return o;
        }

        private static string? Token(string s, ref int at, out bool quoted)
        {
            quoted = false;
            while (at < s.Length)
            {
                if (char.IsWhiteSpace(s[at])) at++;
                else if (s[at] == '/' && at + 1 < s.Length && s[at + 1] == '/') { while (at < s.Length && s[at] != '\n') at++; }
                else if (s[at] == '[') { while (at < s.Length && s[at] != ']') at++; at++; }   // a platform condition: not read
                else break;
            }
            if (at >= s.Length) return null;
            if (s[at] is '{' or '}') return s[at++].ToString();
            var b = new System.Text.StringBuilder();
            if (s[at] == '"')
            {
                quoted = true;
                for (at++; ; at++)
                {
                    if (at >= s.Length) throw new FormatException("an unclosed string");
                    if (s[at] == '"') { at++; return b.ToString(); }
                    if (s[at] == '\\' && at + 1 < s.Length)
                        b.Append(s[++at] switch { 'n' => '\n', 't' => '\t', var c => c });
                    else b.Append(s[at]);
                }
            }
            while (at < s.Length && !char.IsWhiteSpace(s[at]) && s[at] is not ('{' or '}' or '"')) b.Append(s[at++]);
            return b.ToString();
        }
    }
}
