using System.Globalization;
using BelraRex.Core.Games;

namespace BelraRex.Core.Vendors;

/// <summary>
/// Mesa's Vulkan drivers on Linux (RADV, ANV, NVK): which GPUs and drivers are accepted, and where
/// Mesa keeps the shader caches of Steam's games.
/// </summary>
public static class MesaLinux
{
    /// <summary>
    /// Profile is a const, so Caps can read it here even though it is declared below.
    /// </summary>
    public static VendorCaps Caps { get; } = new(Profile, featuresVerified: true, launcherCaches: false,
        perStageCache: false, ownsTelemetryFlush: false, rtCacheGranularity: RtCacheGranularity.WholeObject,
        stateIndependentCache: false, perGameCacheCap: null, vulkanKey: "content",
        installBilledUsage: null, vulkanCacheCap: null, telemetryBytes: null);

    public const string Profile = "mesa-linux-1";

    /// <summary>
    /// Any caps carrying this profile string count as Mesa's; nothing else is compared.
    /// </summary>
    public static bool Is(VendorCaps caps) => caps.Profile == Profile;

    /// <summary>
    /// Refusal checks llvmpipe before any vendor, so a software renderer is refused whatever vendor
    /// it reports. A driver of 0 is refused as unknown on AMD and Intel but accepted on NVIDIA.
    /// Vendors not listed are accepted.
    /// </summary>
    public const uint AmdProprietary = 1, AmdOpenSource = 2, Radv = 3, NvidiaProprietary = 4, Anv = 6,
                       Llvmpipe = 13, Nvk = 24;

    /// <summary>
    /// Why the adapter <paramref name="a"/> is turned away, or <c>null</c> where its vendor and driver
    /// are accepted.
    /// </summary>
    public static string? Refusal(DxgiAdapter a) => (a.Gpu.Vendor, a.Driver) switch
    {
        (_, Llvmpipe)                                   => Refused.InSoftware,
        (GpuVendor.Amd, AmdOpenSource)                  => Refused.AtAmd,
        (GpuVendor.Amd, AmdProprietary)                 => Refused.AtAmdProprietary,
        (GpuVendor.Amd, 0)                              => Refused.DriverUnknown,
        (GpuVendor.Amd, Radv)                           => null,
        (GpuVendor.Amd, _)                              => Refused.AtAmdOther,

        (GpuVendor.Nvidia, Nvk)                         => null,
        (GpuVendor.Nvidia, NvidiaProprietary or 0)      => null,
        (GpuVendor.Nvidia, _)                           => Refused.AtNvidia,

        (GpuVendor.Intel, Anv)                          => null,
        (GpuVendor.Intel, 0)                            => Refused.DriverUnknown,
        (GpuVendor.Intel, _)                            => Refused.AtIntelKernel,

        _                                               => null,
    };

    private static class Refused
    {
        public const string InSoftware = "BelraRex doesn't compile on a software renderer.";
        public const string AtAmd = "BelraRex compiles on AMD GPUs with Mesa's RADV driver, not with AMDVLK.";
        public const string AtAmdOther = "BelraRex compiles on AMD GPUs with Mesa's RADV driver only.";
        public const string AtNvidia = "BelraRex compiles on NVIDIA GPUs with NVIDIA's own driver or Mesa's NVK only.";
        public const string AtAmdProprietary = "BelraRex compiles on AMD GPUs with Mesa's RADV driver, not with AMD's own Vulkan driver.";
        public const string AtIntelKernel = "BelraRex compiles on Intel GPUs with Mesa's ANV driver only.";
        public const string DriverUnknown = "BelraRex can't tell which Vulkan driver runs this GPU, so it doesn't compile on it.";
    }

    /// <summary>
    /// The variables that steer Mesa's shader cache of a Steam game into Steam's <c>shadercache</c>
    /// folder of the app, kept as a single file, with Steam's own caches read only.
    /// </summary>
    public static List<(string Name, string Value)> SteamCache(string steamApps, uint appId) =>
    [
        ("MESA_SHADER_CACHE_DIR", Path.Combine(steamApps, "shadercache", appId.ToString(CultureInfo.InvariantCulture))),
        ("MESA_DISK_CACHE_SINGLE_FILE", "1"),
        ("MESA_DISK_CACHE_READ_ONLY_FOZ_DBS", "steam_cache,steam_precompiled"),
    ];

    /// <summary>Whether a file is one of Steam's own, its name starting with <c>steam_</c>.</summary>
    public static bool SteamsFile(string name) => name.StartsWith("steam_", StringComparison.Ordinal);

    /// <summary>Whether a file is Steam's own or the <c>index</c>, neither being the game's warmed cache.</summary>
    public static bool NotWarmData(string name) => SteamsFile(name) || name == "index";

    /// <summary>Whether a variable steers Mesa's shader cache.</summary>
    public static bool CacheVariable(string name) =>
        name.StartsWith("MESA_SHADER_CACHE", StringComparison.Ordinal)
        || name.StartsWith("MESA_GLSL_CACHE", StringComparison.Ordinal)
        || name.StartsWith("MESA_DISK_CACHE", StringComparison.Ordinal);

    /// <summary>
    /// The folder Mesa keeps its cache in under the given variables: the single-file, database or
    /// multi-file folder under <c>MESA_SHADER_CACHE_DIR</c>; <c>null</c> where that isn't set.
    /// The last value of a variable counts.
    /// </summary>
    public static string? Folder(IEnumerable<(string Name, string Value)> cache)
    {
        // Grouping keeps the last value of each name, so a later entry overrides an earlier one,
        // as with repeated assignments.
        var vars = cache.GroupBy(v => v.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);
        // Matches 1, true, yes or y in any case; any other value, or none, is off.
        bool On(string name) => vars.GetValueOrDefault(name)?.ToLowerInvariant() is "1" or "true" or "yes" or "y";

        var root = vars.GetValueOrDefault("MESA_SHADER_CACHE_DIR");
        // An empty MESA_SHADER_CACHE_DIR counts as unset. Single-file wins over database, and
        // database holds only while multi-file is off; anything else gives the plain folder. With
        // SteamCache's variables for "/lib/steamapps" and 570 this gives
        // "/lib/steamapps/shadercache/570/mesa_shader_cache_sf".
        return root is { Length: > 0 }
            ? Path.Combine(root, On("MESA_DISK_CACHE_SINGLE_FILE") ? "mesa_shader_cache_sf"
                : On("MESA_DISK_CACHE_DATABASE") && !On("MESA_DISK_CACHE_MULTI_FILE")
                    ? "mesa_shader_cache_db" : "mesa_shader_cache")
            : null;
    }

    /// <summary>
    /// The <c>steamapps</c> folder of the Steam library a game is installed in; <c>null</c> where its
    /// install folder isn't in one.
    /// </summary>
    public static string? SteamApps(string installDir)
    {
        // Full path with exactly one trailing separator, so a folder given with or without one
        // matches CommonPart the same way.
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)) + Path.DirectorySeparatorChar;
        // Takes the first match, ignoring case.
        var i = dir.IndexOf(BelraRex.Core.Games.SteamSource.CommonPart, StringComparison.OrdinalIgnoreCase);
        // A path ending right at CommonPart is that folder itself, not a game in it, and gives
        // null. Otherwise the path is cut AppsPart's length after the match.
        return i >= 0 && dir.Length != i + BelraRex.Core.Games.SteamSource.CommonPart.Length
            ? dir[..(i + BelraRex.Core.Games.SteamSource.AppsPart.Length)] : null;
    }

    /// <summary>
    /// Mesa's cache variables with vkd3d's shader cache steered to <c>proton-cache/vkd3d</c> in the game
    /// folder; <paramref name="make"/> creates that folder and Mesa's.
    /// </summary>
    public static List<(string Name, string Value)> CacheEnvironment(string gameDir, IReadOnlyList<(string Name, string Value)> cache,
        bool make = true)
    {
        // Made absolute so the value doesn't depend on the working directory of the process it is
        // handed to.
        var vkd3d = Path.GetFullPath(Path.Combine(gameDir, "proton-cache", "vkd3d"));
        if (make)
        {
            Directory.CreateDirectory(vkd3d);
            // Every MESA_SHADER_CACHE_DIR value is created, not only the last. The
            // mesa_shader_cache folders inside are not created here.
            foreach (var (name, value) in cache) if (name == "MESA_SHADER_CACHE_DIR") Directory.CreateDirectory(value);
        }

        // VKD3D_SHADER_CACHE_PATH goes first and the cache entries keep their order, so Folder
        // still reads the same last values.
        return [new("VKD3D_SHADER_CACHE_PATH", vkd3d), .. cache];
    }

    /// <summary>
    /// The <c>steamapps</c> folder and app id a game's caches are kept under, a Steam shortcut's under
    /// the client's own folder; <c>null</c> where the game isn't in a Steam library.
    /// </summary>
    public static (string Root, uint AppId)? SteamFolder(Game game, string steamRoot)
    {
        // A shortcut is checked first, since its caches sit under the client's own steamapps
        // wherever the game is installed.
        if (SteamShortcuts.AppId(game.Id) is { } shortcutId) return (Path.Combine(steamRoot, "steamapps"), shortcutId);
        var apps = SteamApps(game.InstallDir);
        // Both a library and a Steam app id are needed; either missing gives null.
        return apps is not null && SteamSource.AppId(game.Id) is { } appId ? (apps, appId) : null;
    }

    /// <summary>
    /// The cache environment of a Steam game; throws where the game isn't in a Steam library.
    /// </summary>
    public static List<(string Name, string Value)> CacheEnvironment(string gameDir, Game game, bool make = true, string? steamRoot = null) =>
        SteamFolder(game, steamRoot ?? BelraRex.Core.Games.SteamSource.Root()) is var (root, id)
            ? CacheEnvironment(gameDir, SteamCache(root, id), make)
            : throw new InvalidOperationException($"{game.Name} isn't a game of a Steam library");

    /// <summary>
    /// The <c>steamapps</c> folders and app ids of every game in the client's libraries and of its
    /// shortcuts; with <paramref name="strict"/> a library that can't be listed throws instead of
    /// being skipped.
    /// </summary>
    public static IEnumerable<(string Root, uint AppId)> SteamGames(string root, bool strict = false)
    {
        // This is an iterator, so nothing is listed and nothing throws until the result is
        // enumerated.
        foreach (var library in BelraRex.Core.Games.SteamSource.Libraries(root))
        {
            var apps = Path.Combine(library, "steamapps");
            IEnumerable<string> acf;
            // ToList lists the folder inside the try, so its errors are caught here rather than
            // while iterating. DirectoryNotFoundException is an IOException, so it is caught
            // first; a library without steamapps is skipped even when strict.
            try { acf = Directory.EnumerateFiles(apps, "appmanifest_*.acf").ToList(); }
            catch (DirectoryNotFoundException) { continue; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (strict) throw new InvalidOperationException($"files can't be listed ({e.Message})", e);
                continue;
            }

            foreach (var file in acf)
            {
                // The search pattern guarantees the prefix; "appmanifest_570.acf" gives "570".
                var name = Path.GetFileNameWithoutExtension(file)["appmanifest_".Length..];
                // NumberStyles.None takes digits only. Names with signs, spaces or other text, or
                // above uint's range, are skipped. The same id from different libraries is yielded
                // each time.
                if (uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var appId)) yield return (apps, appId);
            }
        }

        // Shortcuts come after the libraries, all under the client's own steamapps; strict doesn't
        // apply to them.
        foreach (var shortcut in SteamShortcuts.All(root)) yield return (Path.Combine(root, "steamapps"), shortcut.AppId);
    }
}
