using System.Text.Json;
using System.Text.Json.Serialization;
using BelraRex.Core.App;
// Where a game's driver shader cache was found, kept as cache-where.json in the game's own folder so that a later
// run can find it again.
namespace BelraRex.Core.Vendors;
public sealed record GameCacheWhere(
    /// <summary>The game's driver cache is Steam's own shader cache folder for it.</summary>
    bool Steam = false,
    /// <summary>The driver's cache set, a path ending in <c>GLCache/&lt;32 hex&gt;/&lt;16 hex&gt;/&lt;name&gt;</c>.</summary>
    string? Set = null,
    /// <summary>The cache's size the last time this was recorded.</summary>
    long Size = 0,
    bool SkipCleanup = false,
    /// <summary>Why this game has no cache record of its own, or <c>null</c>.</summary>
    string? Off = null,
    bool Shared = false,
    bool OwnProcess = false)
{
    /// <summary>
    /// 1L &lt;&lt; 30 is 1 GiB.
    /// </summary>
    public const long NvidiaDefaultSize = 1L << 30;
    /// <summary>
    /// 1L &lt;&lt; 28 is 256 MiB.
    /// </summary>
    public const long Headroom = 1L << 28;
    public const string NvidiaOff = "the game's NVIDIA shader cache is turned off";
    public const string NvidiaElsewhere = "the game's NVIDIA shader cache isn't in the driver's default folder";
    private const string SteamAppName = "steamapp_shader_cache";

    public static string FileOf(string gameDir) => Path.Combine(gameDir, "cache-where.json");

    private static bool IsSet(string set, string? folder, string? app)
    {
        var parts = set.Split('/');
        // The path is split on '/' only. It needs at least one folder segment before GLCache, then
        // a 32-hex and a 16-hex segment, both lowercase.
        if (parts.Length < 5 || parts[^4] != "GLCache" || !IsHex(parts[^3], 32) || !IsHex(parts[^2], 16))
            return false;
        var last = parts[^1];
        // Counts the trailing decimal digits of the last segment; "abc12" gives 2, leaving "abc"
        // as the name.
        var digits = last.Length - last.AsSpan().TrimEnd("0123456789").Length;
        if (folder is not null && string.Join('/', parts[..^4]) != folder)
            return false;
        // With an app name, the last segment must be that name plus at least one digit; without
        // one, it must be a 16-hex name.
        return app is not null
            ? digits > 0 && last[..^digits] == app
            : IsHex(last, 16);
    }

    private static bool IsHex(string name, int length) =>
        name.Length == length && name.All(char.IsAsciiHexDigitLower);

    /// <summary>Mesa's cache counts as Steam's only when <c>MESA_SHADER_CACHE_DIR</c> resolves to Steam's folder and
    /// <c>MESA_DISK_CACHE_SINGLE_FILE</c> is switched on.</summary>
    public static GameCacheWhere Mesa(IReadOnlyDictionary<string, string> env, string steamFolder, Func<string, string?> real)
    {
        var dir = env.GetValueOrDefault("MESA_SHADER_CACHE_DIR");
        // Both sides go through real before comparing. An empty setting or an unresolvable path
        // means the cache isn't Steam's.
        var inSteam = dir is { Length: > 0 } && real(dir) is { } resolved && resolved == real(steamFolder);
        if (inSteam)
            inSteam = env.GetValueOrDefault("MESA_DISK_CACHE_SINGLE_FILE")?.ToLowerInvariant() is "1" or "true" or "yes" or "y";
        return inSteam
            ? new GameCacheWhere(Steam: true)
            : new GameCacheWhere(Off: "Mesa's cache for the game isn't Steam's folder for it");
    }

    public static GameCacheWhere? Load(string gameDir)
    {
        try
        {
            // A missing, unreadable or malformed file gives null, the same as when nothing was
            // recorded.
            return File.Exists(FileOf(gameDir))
                ? JsonSerializer.Deserialize<GameCacheWhere>(File.ReadAllBytes(FileOf(gameDir)), AppStore.Json)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(string gameDir) =>
        AppStore.WriteAtomic(FileOf(gameDir), JsonSerializer.SerializeToUtf8Bytes(this, AppStore.Json), true);
}
