namespace BelraRex.Core.Vendors;

/// <summary>
/// AMD's D3D12 shader cache folder (<c>DxcCache</c>), whose <c>.parc</c> files are keyed by their
/// own names.
/// </summary>
public sealed class AmdAppCache(string dir) : IAppCache
{
    public string Dir { get; } = dir;

    /// <summary>
    /// The key of a cache file (<paramref name="fileName"/> without its folder): its name without the
    /// extension, lowercased; with <paramref name="parcOnly"/> only a <c>.parc</c> file has one.
    /// </summary>
    public static string? Key(string fileName, bool parcOnly) =>
        fileName.Length > 0 && fileName == Path.GetFileName(fileName)
        && (!parcOnly || fileName.EndsWith(".parc", StringComparison.OrdinalIgnoreCase))
        && Path.GetFileNameWithoutExtension(fileName) is { Length: > 0 } stem
            ? stem.ToLowerInvariant()
            : null;

    /// <summary>What the cache's files take; <c>null</c> where the folder can't be read.</summary>
    public long? DxcBytes() => AppCacheFiles.Readable(Dir) ? All().Sum(f => new FileInfo(f.Path) is { Exists: true } i ? i.Length : 0) : null;

    /// <summary>
    /// The queue's warning where what the cache holds (<paramref name="compiled"/>) and what the
    /// queued games add would pass <paramref name="bound"/>, past which the driver drops its oldest
    /// entries; <c>null</c> while it fits.
    /// </summary>
    public static string? QueueWarning(long compiled, IEnumerable<(string Name, long Growth)> growth, long bound)
    {
        var adds = growth.ToList();
        var total = compiled + adds.Sum(g => g.Growth);
        if (total <= bound) return null;
        var largest = string.Join(", ", adds.OrderByDescending(g => g.Growth).Take(3).Select(g => g.Name));
        return $"AMD's shader cache would grow to {Gb(total)} with the queued games{(largest.Length > 0 ? $" (most: {largest})" : "")}, "
            + $"past the {Gb(bound)} the driver keeps; it drops its oldest shaders beyond that.";
    }

    private static string Gb(long bytes) => $"{bytes / (double)(1L << 30):0.#} GB";

    public IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys)
    {
        var owned = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return owned.Count == 0 ? [] : [.. All().Where(f => owned.Contains(f.Key)).Select(f => new FileInfo(f.Path))];
    }

    public long SizeOf(IEnumerable<string> keys) => FilesOf(keys).Sum(f => f.Exists ? f.Length : 0);

    public IReadOnlySet<string> KeysOpenBy(string exeFileName) => AppCacheFiles.KeysOpenBy(exeFileName, All());

    public int Delete(IEnumerable<string> keys) => AppCacheFiles.DeleteAll(FilesOf(keys));

    public IReadOnlySet<string> AllKeys() => All().Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder's own <c>.parc</c> files with their keys; none where it can't be read.</summary>
    private IEnumerable<(string Path, string Key)> All() =>
        AppCacheFiles.Readable(Dir)
            ? Directory.EnumerateFiles(Dir).Select(f => (f, Key: Key(Path.GetFileName(f), true))).Where(f => f.Key is not null)!
            : [];
}
