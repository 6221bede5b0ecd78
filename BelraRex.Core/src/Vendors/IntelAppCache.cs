namespace BelraRex.Core.Vendors;

/// <summary>The Intel driver's <c>ShaderCache</c> folder, whose files are named by the 64-hex key of the cache they
/// belong to.</summary>
public sealed class IntelAppCache(string dir) : IAppCache
{
    public string Dir { get; } = dir;

    /// <summary>The cache key a file inside a cache folder is named for (<c>fileName</c> is the file's own name, without
    /// the folder): its first 64 hex characters, lowercased, when nothing or a dot follows them; <c>null</c> for anything
    /// else.</summary>
    public static string? Key(string fileName) =>
        fileName.Length >= 64
        && (fileName.Length == 64 || fileName[64] == '.') // nothing after the key, or a suffix after a dot
        && fileName.Take(64).All(Uri.IsHexDigit)
            ? fileName[..64].ToLowerInvariant()
            : null;

    /// <summary>The cache key a path names as a file of one of these caches, or <c>null</c> for anything else: a
    /// file directly inside a <c>ShaderCache</c> folder that sits under an <c>Intel</c> one, whatever the root, whose
    /// own name is a cache's key (<see cref="Key"/>).</summary>
    public static string? KeyIn(string path)
    {
        // A path with no parent folder yields no key.
        var dir = Path.GetDirectoryName(path);
        // Only the parent and grandparent folder names are checked, ignoring case;
        // "D:\x\Intel\ShaderCache\<64 hex>.bin" yields that key, lowercased.
        return dir is not null && Path.GetFileName(dir).Equals("ShaderCache", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(Path.GetDirectoryName(dir))?.Equals("Intel", StringComparison.OrdinalIgnoreCase) is true
            ? Key(Path.GetFileName(path))
            : null;
    }

    /// <summary>The files that belong to the caches with these keys.</summary>
    public IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys)
    {
        // Case is ignored because Key lowercases but callers' keys may not be; duplicates
        // collapse. An empty set returns without listing the folder.
        var owned = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return owned.Count == 0
            ? []
            : [.. All().Where(f => owned.Contains(f.Key)).Select(f => new FileInfo(f.Path))];
    }

    /// <summary>
    /// Files gone since the listing count as 0 bytes.
    /// </summary>
    public long SizeOf(IEnumerable<string> keys) => FilesOf(keys).Sum(f => f.Exists ? f.Length : 0);

    /// <summary>The keys of this folder's caches that the process with this file name has open.</summary>
    public IReadOnlySet<string> KeysOpenBy(string exeFileName) => AppCacheFiles.KeysOpenBy(exeFileName, All());

    /// <summary>Deletes the files of the caches with these keys.</summary>
    public int Delete(IEnumerable<string> keys) => AppCacheFiles.DeleteAll(FilesOf(keys), null);

    /// <summary>Every cache key this folder holds.</summary>
    public IReadOnlySet<string> AllKeys() =>
        All().Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The largest total size of the files sharing one key, or 0 when there are none.</summary>
    public long Fullest() =>
        All().GroupBy(f => f.Key).Select(g => g.Sum(f => new FileInfo(f.Path) is { Exists: true } i ? i.Length : 0)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// An unreadable folder looks empty instead of throwing. Only top-level files whose names pass
    /// Key are listed, so no other file is ever sized or deleted here.
    /// </summary>
    private IEnumerable<(string Path, string Key)> All() =>
        AppCacheFiles.Readable(Dir)
            ? Directory.EnumerateFiles(Dir).Select(f => (f, Key: Key(Path.GetFileName(f)))).Where(f => f.Key is not null)!
            : [];
}
