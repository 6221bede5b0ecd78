using BelraRex.Core.Games;

namespace BelraRex.Core.App;

/// <summary>
/// One thing the cleaner found: a parked game and the caches it left behind, a workshop mod, a
/// .pak nothing loads. Its bytes are the files on disk; <see cref="InUse"/> is the part a game
/// has in use, when any file reports it.
/// </summary>
public sealed record CacheItem(
    string Name,
    CacheGroupKind Kind,
    IReadOnlyList<CacheFile> Files,
    IReadOnlyList<string> GameIds,
    IReadOnlyCollection<string> Seen,
    string? Note = null,
    bool Kept = false,
    bool ByFiles = false)
{
    /// <summary>
    /// Kept items still count here; only Everything drops them.
    /// </summary>
    public long Bytes => Files.Sum(f => f.Length);

    /// <summary>
    /// What a game has in use: the used share of each file that reports one, the whole file
    /// otherwise; null when no file reports usage.
    /// </summary>
    public long? InUse => Files.Any(f => f.Used is not null)
        ? Files.Sum(f => f.Used ?? f.Length) : null;
}

/// <summary>
/// The cache tab's model: the folders, the same things grouped by source, and where the
/// items of a group sit on disk.
/// </summary>
public sealed record CacheInventory(
    IReadOnlyList<CacheFolder> Folders,
    IReadOnlyList<CacheGroup> Groups,
    DateTime? DriverInstalled = null)
{
    /// <summary>
    /// Every item of the groups that is not kept; the unattributed group only when asked for.
    /// </summary>
    public IReadOnlyList<CacheItem> Everything(bool withOthers) => Groups
        .Where(g => withOthers || g.Kind != CacheGroupKind.Unattributed)
        .SelectMany(g => g.Items)
        .Where(i => !i.Kept)
        .ToList();

    /// <summary>What the groups of one kind weigh, for their header</summary>
    public long Bytes(CacheGroupKind kind) => Groups.Where(g => g.Kind == kind).Sum(g => g.Bytes);

    /// <summary>
    /// The distinct folders an item sits in: the outermost folders outside the listed ones first,
    /// then the listed folders its files fall under.
    /// </summary>
    public IReadOnlyList<string> FoldersOf(CacheItem item)
    {
        // Normalised once so every comparison below sees the same separator and case form.
        var listed = Folders
            .Select(f => GameFiles.DirKey(f.Path))
            .ToList();
        var outside = new List<string>();
        var nested = new List<string>();
        foreach (var dir in item.Files
            .Select(f => Path.GetDirectoryName(f.Path)).OfType<string>()
            .Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A listed folder that contains this file's folder absorbs it; each listed folder is
            // reported once, in order of first hit.
            var hit = listed.FirstOrDefault(l => Under(l, dir));
            if (hit is not null) { if (!nested.Contains(hit, StringComparer.OrdinalIgnoreCase)) nested.Add(hit); continue; }
            // A drive root or a folder inside a listed one is never offered on its own.
            if (OurRoot(dir)) continue;
            // Folders sharing an ancestor that is not one of ours merge into that ancestor.
            var root = outside.FindIndex(o => Outermost(o, dir) is not null);
            // No ancestor of an earlier outside folder relates to this one, so it starts its own
            // entry; otherwise the entry widens to the shared ancestor, e.g. D:\Mods\A and
            // D:\Mods\B become D:\Mods.
            if (root < 0) outside.Add(dir);
            else outside[root] = Outermost(outside[root], dir) ?? outside[root];
        }
        // Outside folders lead, dropping any that lies inside another, then the listed ones.
        return outside.Distinct(StringComparer.OrdinalIgnoreCase)
                      .Where(o => !outside.Any(p => GameFiles.Inside(p, o))).Concat(nested).ToList();
    }

    /// <summary>dir and path name the same folder, or dir is inside path – separator- and case-aware</summary>
    static bool Under(string dir, string path) =>
        string.Equals(GameFiles.DirKey(dir), GameFiles.DirKey(path), StringComparison.OrdinalIgnoreCase)
        || GameFiles.Inside(dir, path);
    /// <summary>dir is a drive root or lies in one of the listed folders</summary>
    bool OurRoot(string dir)
    {
        var root = Path.GetPathRoot(dir);
        // && binds tighter than ||, so this is "is the root itself" or "lies in a listed folder";
        // an empty root, as for a relative path, only counts through the listed folders.
        return root is { Length: > 0 } && Under(dir, root) || Folders.Any(f => Under(dir, GameFiles.DirKey(f.Path)));
    }
    /// <summary>The first of a and its ancestors that relates to b, unless that one is ours</summary>
    string? Outermost(string? a, string b)
    {
        // Walks a upward until an ancestor equals or contains b; if the first such ancestor is a
        // drive root or lies in a listed folder, the merge is refused and both folders stay apart.
        for (var dir = a; dir is not null; dir = Path.GetDirectoryName(dir))
            if (Under(dir, b)) return OurRoot(dir) ? null : dir;
        return null;
    }
}

/// <summary>
/// A group of cache items of one kind: the size of what is on disk, and what games have in use
/// of it when any item reports usage.
/// </summary>
public sealed record CacheGroup(
    CacheGroupKind Kind,
    IReadOnlyList<CacheItem> Items,
    string? Note = null)
{
    public long Bytes => Items.Sum(i => i.Bytes);

    /// <summary>
    /// Items without usage count in full, matching CacheItem.InUse per file, so the share is never
    /// larger than Bytes as long as no file reports more used than its length.
    /// </summary>
    public long? InUse => Items.Any(i => i.InUse is not null)
        ? Items.Sum(i => i.InUse ?? i.Bytes) : null;
}

/// <summary>
/// What a cache delete did: skipped entries are in use right now (a locked file is never forced)
/// and come back on the next scan – close the reported game and run it again.
/// </summary>
public sealed record CacheDeleteResult(long Bytes, int Files, IReadOnlyList<string> Skipped);

/// <summary>A process that was launched: its exe name and when it last started.</summary>
public sealed record LaunchedExe(string Name, DateTimeOffset At);
