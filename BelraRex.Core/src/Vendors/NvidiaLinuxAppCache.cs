/*
 * Finds shader cache files for each game folder under GamesDir, at
 * <game>/proton-cache/nvidia/GLCache/<32 lowercase hex>/<16 lowercase hex>/<name>.toc or .bin, and
 * names each by a key "game/vendor/device/stem". A .toc and a .bin with the same stem share one
 * key, so every key-based call (size, delete, open-by lookup) acts on both files together. FilesOf
 * picks the game from each key's first segment and lists only that game's folder. Every directory
 * walk skips reparse points and unreadable entries, and each fixed folder on the path must be a
 * real directory.
 */
namespace BelraRex.Core.Vendors;

public sealed class NvidiaLinuxAppCache(string gamesDir) : IAppCache
{
    public string GamesDir { get; } = gamesDir;

    public static string CacheDir(string gameDir) => Path.Combine(gameDir, "proton-cache", "nvidia", "GLCache");

    public IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys)
    {
        // Ordinal set, so keys differing only in case stay distinct and duplicate keys collapse.
        var want = keys.ToHashSet(StringComparer.Ordinal);
        List<FileInfo> all = [];
        // Only the first key segment is used, and IsFolderName drops empty, "." or ".." games
        // before any path is built.
        all.AddRange(want
            .Select(k => k.Split('/')[0])
            .Distinct()
            .Where(IsFolderName)
            .SelectMany(Files)
            .Where(f => want.Contains(f.key))
            .Select(f => f.info));
        return all.AsReadOnly();
    }

    public long SizeOf(IEnumerable<string> keys) => FilesOf(keys).Sum(f => f.Length);

    public IReadOnlySet<string> KeysOpenBy(string exeFileName)
        => AppCacheFiles.KeysOpenBy(exeFileName, All()
            .Select(f => (f.info.FullName, f.key)));

    public int Delete(IEnumerable<string> keys) => AppCacheFiles.DeleteAll(FilesOf(keys));

    public IReadOnlySet<string> AllKeys() => All().Select(f => f.key).ToHashSet(StringComparer.Ordinal);
    public IReadOnlySet<string> KeysOf(string game) => Files(game).Select(f => f.key).ToHashSet(StringComparer.Ordinal);

    public long Usage() => Games().Sum(g => Bytes(g, "nvidia") + Bytes(g, "vkd3d"));
    /// <summary>
    /// DefaultIfEmpty yields 0 when GamesDir has no games, instead of Max throwing.
    /// </summary>
    public long Fullest() => Games().Select(g => Bytes(g, "nvidia")).DefaultIfEmpty().Max();

    private long Bytes(string game, string cache)
    {
        var dir = Path.Combine(GamesDir, game, "proton-cache", cache);
        // Both proton-cache and the cache folder must exist and not be reparse points, otherwise
        // the size is 0.
        return !IsFolder(Path.GetDirectoryName(dir)) || !IsFolder(dir)
            ? 0
            : new DirectoryInfo(dir).EnumerateFiles("*", Recurse).Sum(f => f.Length);
    }

    // ----------------------------------------------------------- static helpers

    private static readonly string[] Fixed = ["proton-cache", "nvidia", "GLCache"];
    private static readonly EnumerationOptions NoLinks = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
    private static readonly EnumerationOptions Recurse = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Six of the last seven parts are fixed or checked, and the length of at least 9 requires two
    /// or more segments before the game.
    /// </summary>
    internal static (string root, string[] folders)? NoLinkFolders(string file)
    {
        var part = file.Split(System.IO.Path.DirectorySeparatorChar);
        // A path qualifies only as <root>/<game>/proton-cache/nvidia/GLCache/<32 hex>/<16
        // hex>/<digit>.toc|.bin; returns the root and the six folder parts, without the file name.
        return part.Length >= 9 && IsSetFile(part[^1])
            && IsHex(part[^2], 16)
            && IsHex(part[^3], 32)
            && part[^6..^3].AsSpan().SequenceEqual(Fixed)
            && IsFolderName(part[^7])
                ? (string.Join(Path.DirectorySeparatorChar, part[..^7]), part[^7..^1])
                : null;
    }

    internal static (string root, string[] folders)? Vkd3dNoLinkFolders(string file)
    {
        var part = file.Split(Path.DirectorySeparatorChar);
        return part.Length >= 5 && part[^3] == "proton-cache" && part[^2] == "vkd3d" && IsFolderName(part[^4])
            ? (string.Join(Path.DirectorySeparatorChar, part[..^4]), part[^4..^1])
            : null;
    }

    private IEnumerable<(FileInfo info, string key)> All() => Games().SelectMany(Files);

    private IEnumerable<string> Games()
    {
        if (!Directory.Exists(GamesDir))
        {
            return Array.Empty<string>();
        }

        return new DirectoryInfo(GamesDir).EnumerateDirectories("*", NoLinks)
            .Select(d => d.Name);
    }

    /// <summary>
    /// Returns an empty sequence as soon as any fixed folder is missing or is a reparse point.
    /// </summary>
    private IEnumerable<(FileInfo info, string key)> Files(string game)
    {
        var root = Path.Combine(GamesDir, game);
        if (!IsFolder(root))
            return [];

        var dir = root;
        foreach (var name in Fixed)
            if (!IsFolder(dir = Path.Combine(dir, name)))
                return [];

        // Three non-recursive levels: vendor folder, device folder, then files; other names at any
        // level are ignored.
        return (from vendor in new DirectoryInfo(dir).EnumerateDirectories("*", NoLinks)
                where IsHex(vendor.Name, 32)
                from device in vendor.EnumerateDirectories("*", NoLinks)
                where IsHex(device.Name, 16)
                from info in device.EnumerateFiles("*", NoLinks)
                where IsSetFile(info.Name)
                select (info, key: $"{game}/{vendor.Name}/{device.Name}/{info.Name[..^4]}"));
    }

    private static bool IsFolder(string path)
    {
        var info = new DirectoryInfo(path);
        return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>
    /// Only lowercase hex passes, so an uppercase folder name is not a cache folder.
    /// </summary>
    private static bool IsHex(string name, int length)
        => name.Length == length && name.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The character before the extension must be a digit: "3.bin" passes, "a.bin" and ".bin" fail.
    /// </summary>
    private static bool IsSetFile(string name)
        => name.Length > 4
            && (name.EndsWith(".toc", StringComparison.Ordinal) || name.EndsWith(".bin", StringComparison.Ordinal))
            && char.IsAsciiDigit(name[^5]);

    /// <summary>
    /// Rejects names that would climb out of GamesDir or replace it when passed to Path.Combine.
    /// </summary>
    private static bool IsFolderName(string name)
        => name.Length > 0
            && name != "."
            && name != ".."
            && name.IndexOfAny(['/', '\\']) < 0
            && !Path.IsPathRooted(name);
}
