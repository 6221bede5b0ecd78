using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelraRex.Core.Games;

/// <summary>
/// The games added by hand, kept as <see cref="ManualEntry"/> lines in one file of the data folder;
/// and the rules every launcher's game is held to before it counts: where its root is and what can't
/// be one.
/// </summary>
public sealed class ManualSource : IGameSource, ILeavesOut
{
    /// <summary>What every hand-added game's id starts with.</summary>
    public const string IdPrefix = "manual:";

    /// <summary>The file the entries are kept in, in a data folder.</summary>
    public const string FileName = "manual-games.json";

    /// <summary>Folders a game's program sits in below its root, in any case: the root is above them.</summary>
    private static readonly string[] BinaryFolders =
        ["binaries", "bin", "bin64", "bin32", "win64", "win32", "wingdk", "x64", "x86", "win_x64", "x64_dx12", "shipping"];

    private readonly string file;
    private readonly object gate = new();

    public ManualSource(string file) => this.file = file;

    public Store Store => Store.Manual;

    /// <summary>By default nothing is left out.</summary>
    public Func<string, bool> LeftOut { get; set; } = _ => false;

    /// <summary>Every entry whose program is still there, as a game.</summary>
    public IReadOnlyList<Game> Discover() =>
        Load().Where(e => !LeftOut(e.Exe) && File.Exists(e.Exe)).Select(GameOf).DistinctBy(g => g.Id).ToList();

    /// <summary>The id of the game a program is added as: the same program always gives the same id.</summary>
    public static string IdOf(string exe) =>
        IdPrefix + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(exe))))[..16];

    private static Game GameOf(ManualEntry e) => new(IdOf(e.Exe), e.Name, Store.Manual, e.InstallDir, e.Exe);

    /// <summary>
    /// Adds a program as a game, under and named after <paramref name="installDir"/> or the root
    /// <see cref="Resolve"/> finds; throws ArgumentException with the reason when the folder can't be its root. Adding one
    /// that is there already gives it back unchanged.
    /// </summary>
    public Game Add(string exe, string? installDir = null, string? name = null)
    {
        var found = Resolve(exe);
        var entry = installDir is null ? found : found with { InstallDir = GameFiles.DirKey(installDir), Name = GameFiles.FolderName(installDir) };
        if (RootProblem(entry.InstallDir, entry.Exe) is { } why) throw new ArgumentException(why);
        entry = entry with { Name = name is { Length: > 0 } ? name : entry.Name, Confirmed = true };
        lock (gate)
        {
            var all = Load();
            if (all.FirstOrDefault(e => IdOf(e.Exe) == IdOf(entry.Exe)) is { } had) return GameOf(had);
            Save([.. all, entry]);
        }
        return GameOf(entry);
    }

    /// <summary>Takes a hand-added game out; false when it wasn't one.</summary>
    public bool Remove(string gameId)
    {
        lock (gate)
        {
            var all = Load();
            var kept = all.Where(e => IdOf(e.Exe) != gameId).ToList();
            if (kept.Count == all.Count) return false;
            Save(kept);
            return true;
        }
    }

    /// <summary>Gives a hand-added game another name; false when it wasn't one or the name is blank.</summary>
    public bool Rename(string gameId, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        lock (gate)
        {
            var all = Load();
            var i = all.FindIndex(e => IdOf(e.Exe) == gameId);
            if (i < 0) return false;
            all[i] = all[i] with { Name = name.Trim() };
            Save(all);
            return true;
        }
    }

    private List<ManualEntry> Load()
    {
        try { return JsonSerializer.Deserialize<List<ManualEntry>>(File.ReadAllText(file)) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void Save(List<ManualEntry> all) => App.AppStore.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(all), false);

    /// <summary>
    /// A game's real program (links resolved) and its install root: the program's folder, or with
    /// <paramref name="climb"/> the folder above the build folders it sits in (<c>Binaries\Win64</c>,
    /// <c>bin\x64</c> and the like), and above an Unreal project's folder beside <c>Engine</c>. So the
    /// root can move away from the program's folder. Named after the root.
    /// </summary>
    public static ManualEntry Resolve(string exe, bool climb = true)
    {
        var real = GameFiles.FinalPath(exe) ?? Path.GetFullPath(exe);
        var dir = Path.GetDirectoryName(real) ?? real;
        if (climb)
        {
            while (Path.GetDirectoryName(dir) is { } up && BinaryFolders.Contains(Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase))
                dir = up;
            if (Path.GetDirectoryName(dir) is { } above && Directory.Exists(GameFiles.Find(above, "Engine"))
                && !Path.GetFileName(dir).Equals("Engine", StringComparison.OrdinalIgnoreCase) && dir != Path.GetDirectoryName(real))
                dir = above;
        }
        return new ManualEntry(real, dir, GameFiles.FolderName(dir));
    }

    /// <summary>
    /// Why <paramref name="dir"/> can't be the root of the game <paramref name="exe"/> runs: not a full
    /// path, missing, a whole drive, the home folder, not holding the program, or another listed
    /// game's root; null when it can.
    /// </summary>
    public static string? RootProblem(string dir, string exe, IReadOnlyCollection<Game>? games = null)
    {
        if (!Path.IsPathFullyQualified(dir)) return dir + " isn't a full path";
        if (!Directory.Exists(dir)) return dir + " doesn't exist";
        var key = GameFiles.DirKey(dir);
        if (Path.GetPathRoot(key) == key || Path.GetPathRoot(key) == key + Path.DirectorySeparatorChar) return key + " is a whole drive";
        if (key == GameFiles.DirKey(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) return key + " is your home folder";
        if (!GameFiles.Inside(key, exe)) return Path.GetFileName(exe) + " isn't inside " + key;
        return games?.FirstOrDefault(g => string.Equals(GameFiles.DirKey(g.InstallDir), key, StringComparison.OrdinalIgnoreCase)) is { } other
            ? key + " is already " + other.Name + "'s folder"
            : null;
    }
}
