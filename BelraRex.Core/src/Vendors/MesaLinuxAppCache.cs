using System.Globalization;

namespace BelraRex.Core.Vendors;

/// <summary>
/// Mesa's shader caches of Steam's games, keyed by app id and found through the games listed.
/// </summary>
public sealed class MesaLinuxAppCache(Func<bool, IEnumerable<(string Root, uint AppId)>> games) : IAppCache
{
    /// <summary>
    /// The cache folders of the listed games that exist, one to an app id and keyed by it;
    /// <paramref name="keys"/> limits them to those keys.
    /// </summary>
    private IEnumerable<(string Key, string Dir)> Folders(bool strict = false, IReadOnlySet<string>? keys = null)
    {
        // The first root listed for an app id wins. Later ones for that id are skipped before keys
        // are looked at.
        var seen = new HashSet<uint>();
        foreach (var (apps, id) in games(strict))
        {
            if (!seen.Add(id)) continue;
            var key = id.ToString(CultureInfo.InvariantCulture);
            if (keys is not null && !keys.Contains(key)) continue;

            // Both the app's folder and the cache folder inside it are checked, so a reparse point
            // at either level is not followed.
            if (MesaLinux.Folder(MesaLinux.SteamCache(apps, id)) is { } dir
                && IsFolder(Path.GetDirectoryName(dir)!, strict) && IsFolder(dir, strict))
                yield return (key, dir);
        }
    }

    public IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys) => Listed(keys, strict: false);
    /// <summary>
    /// FilesOf skips what can't be read. FilesToDelete throws instead, so deletion never works from
    /// a partial list.
    /// </summary>
    public IReadOnlyList<FileInfo> FilesToDelete(IEnumerable<string> keys) => Listed(keys, strict: true);

    private IReadOnlyList<FileInfo> Listed(IEnumerable<string> keys, bool strict)
    {
        var files = new List<FileInfo>();
        files.AddRange(Folders(strict, keys.ToHashSet(StringComparer.Ordinal)).SelectMany(f => Files(f.Dir, strict)));
        return [.. files];
    }

    public long SizeOf(IEnumerable<string> keys) => FilesOf(keys).Sum(f => f.Length);

    /// <summary>
    /// A file's path split at Steam's <c>shadercache</c> folder of an app: the path up to that folder
    /// and the folders below it. <c>null</c> where the file isn't in one of Mesa's cache folders.
    /// </summary>
    internal static (string Folder, string[] Below)? NoLinkFolders(string file)
    {
        // For "/s/steamapps/shadercache/570/mesa_shader_cache_sf/a/b.foz", shadercache is part 3,
        // giving Folder "/s/steamapps/shadercache" and Below ["570", "mesa_shader_cache_sf", "a"].
        var parts = file.Split(Path.DirectorySeparatorChar);
        // Starts at 1 because an absolute path's first part is empty. i + 3 < Length requires an
        // id, a kind folder and a file name after shadercache.
        for (var i = 1; i + 3 < parts.Length; i++)
            if (parts[i] == "shadercache" && uint.TryParse(parts[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                && (Kinds.Contains(parts[i + 2]) || parts[i + 2] == "nvidiav1"))
                return (string.Join(Path.DirectorySeparatorChar, parts[..(i + 1)]), parts[(i + 1)..^1]);
        return null;
    }

    /// <summary>
    /// Joined with '/' on every platform, as in "570/mesa_shader_cache_sf/a/b.foz". A file outside
    /// the cache folders keeps its bare name.
    /// </summary>
    public string NameOf(FileInfo file) =>
        NoLinkFolders(file.FullName) is var (_, rest)
            ? string.Join('/', [.. rest, file.Name])
            : file.Name;

    public IReadOnlySet<string> KeysOpenBy(string exeFileName) =>
        AppCacheFiles.KeysOpenBy(exeFileName, Folders().SelectMany(f =>
            Files(f.Dir).Select(file => (Path: file.FullName, f.Key))));

    /// <summary>
    /// The whole list is built strictly before DeleteAll, so a listing error throws before any file
    /// is deleted.
    /// </summary>
    public int Delete(IEnumerable<string> keys) => AppCacheFiles.DeleteAll(FilesToDelete(keys));

    /// <summary>
    /// Only keys whose folder holds at least one file are returned.
    /// </summary>
    public IReadOnlySet<string> AllKeys() =>
        Folders().Where(f => Files(f.Dir).Any()).Select(f => f.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>How much the caches are holding altogether.</summary>
    public long Usage() => Folders().Sum(f => Files(f.Dir).Sum(file => file.Length));

    /// <summary>How much the fullest of the folders is holding.</summary>
    public long Fullest() => Folders().Select(f => Files(f.Dir).Sum(file => file.Length)).DefaultIfEmpty().Max();

    /// <summary>
    /// Must match the folder names Folder produces. It is only used for membership, so order
    /// doesn't matter.
    /// </summary>
    private static readonly string[] Kinds = ["mesa_shader_cache_sf", "mesa_shader_cache_db", "mesa_shader_cache"];

    /// <summary>Whole folder trees, reparse points left out.</summary>
    private static readonly EnumerationOptions Recurse = new()
    { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    /// <summary>
    /// Unlike Recurse, an unreadable subfolder throws instead of being skipped.
    /// </summary>
    private static readonly EnumerationOptions Strict = new()
    { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint };

    private static IEnumerable<FileInfo> Files(string dir, bool strict = false)
    {
        // ToList walks the tree inside the try, so errors met on the way are caught here.
        try { return new DirectoryInfo(dir).EnumerateFiles("*", strict ? Strict : Recurse).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (strict) throw new InvalidOperationException($"files can't be listed ({e.Message})", e);
            return [];
        }
    }

    /// <summary>
    /// Whether the path is a folder that isn't a reparse point; with <paramref name="strict"/> one that
    /// can't be read throws.
    /// </summary>
    private static bool IsFolder(string path, bool strict)
    {
        // A missing path gives false even when strict. Its catch precedes the IOException one,
        // which would otherwise take it.
        try
        {
            var attributes = File.GetAttributes(path);
            // A folder that is also a reparse point gives false.
            return (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (strict) throw new InvalidOperationException($"files can't be listed ({e.Message})", e);
            return false;
        }
    }
}
