/*
 * Finds Steam's per-app Fossilize pipeline cache folders, reads each into a bucket, ranks the
 * buckets for a GPU vendor and filter, and lists the chosen bucket's files in priority order.
 * Buckets calls Read for the root folder and for each hex-tagged run subfolder, and Read opens
 * files through Open. Choose ranks buckets with Fits, and Sources turns the winning bucket into an
 * ordered source list. Owned checks a path, its link target and their resolved forms against Steam
 * library roots.
 */
using System.Diagnostics.CodeAnalysis;
using BelraRex.Core.Games;

namespace BelraRex.Core.Vulkan;

/// <summary>
/// Hash is null for the root folder. Recorded holds the merged file first, then run files in
/// ordinal order. RecordedAt is the newest write time of Recorded, or DateTime.MinValue when it is
/// empty.
/// </summary>
public sealed record SteamBucket(
    string Dir,
    ulong? Hash,
    IReadOnlyList<string> Recorded,
    string? Download,
    IReadOnlyList<FozApp> Apps,
    DateTime RecordedAt);

/// <summary>
/// Steam's per-app Fossilize pipeline cache layout.
/// </summary>
public static class SteamPipelineCache
{
    public const string Folder = "fozpipelinesv6";
    public const string Download = "steam_pipeline_cache.foz";
    public const string Merged = "steamapp_pipeline_cache.foz";
    public const string RunPrefix = "steamapprun_pipeline_cache.";

    public static string Dir(string library, uint appId) =>
        Path.Combine(library, "steamapps", "shadercache",
                     appId.ToString(System.Globalization.CultureInfo.InvariantCulture), Folder);

    public static List<SteamBucket> Buckets(string dir, IProgress<string>? log = null)
    {
        var list = new List<SteamBucket>();
        if (!Directory.Exists(dir))
        {
            return list;
        }

        // The root bucket is added first even when it has no files, so it always leads the list.
        list.Add(Read(dir, null, log));
        foreach (var sub in Directory.EnumerateDirectories(dir, RunPrefix + "*").Order(StringComparer.Ordinal))
        {
            var tag = Path.GetFileName(sub)[RunPrefix.Length..];
            // Only tags of exactly 16 hex digits are kept, which always fit a ulong; other
            // subfolders are skipped.
            if (tag.Length == 16 && ulong.TryParse(tag, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var hash))
            {
                list.Add(Read(sub, hash, log));
            }
        }
        return list;
    }

    private static SteamBucket Read(string dir, ulong? hash, IProgress<string>? log)
    {
        var runs = Directory.EnumerateFiles(dir, RunPrefix + "*.foz").Order(StringComparer.Ordinal);
        var recorded = new[] { Path.Combine(dir, Merged) }.Where(File.Exists).Concat(runs).ToList();
        var download = Path.Combine(dir, Download);
        var apps = new List<FozApp>();
        // The download file is scanned only in hashed subfolders; for the root, Sources instead
        // limits that file to the root's recorded apps.
        foreach (var path in hash is not null && File.Exists(download)
                     ? [.. recorded, download]
                     : recorded)
        {
            try
            {
                using var fs = Open(path);
                // A hashed bucket takes only the first application-info entry of each file, while
                // the root takes every such entry.
                IEnumerable<Foz.Entry> entries = hash is not null
                    ? Foz.First(fs, x => x.Tag == Foz.ApplicationInfo) is { } first ? [first] : []
                    : Foz.List(fs).Where(x => x.Tag == Foz.ApplicationInfo);
                foreach (var entry in entries)
                {
                    if (FozApp.Parse(entry.Hash, Foz.Payload(fs, entry)) is { } a && !apps.Contains(a))
                    {
                        apps.Add(a);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                log?.Report($"{path} can't be read: {e.Message}");
            }
        }
        var time = recorded.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
        return new(dir, hash, recorded, File.Exists(download) ? download : null, apps, time);
    }

    [SuppressMessage("Reliability", "CA2000")]
    internal static FileStream Open(string path)
    {
        // A null from OpenRegular becomes InvalidDataException, so Read's catch covers it too.
        return GameFiles.OpenRegular(path) ?? throw new InvalidDataException("not a regular file");
    }

    public static SteamBucket? Choose(IEnumerable<SteamBucket> buckets, uint vendorId,
                                      FossilizeFilter filter, string? engine = null) =>
        filter is null ? null :
        buckets.Where(b => engine is null || b.Apps.Any(a => a.Engine == engine))
               .Select(b => (b, Fits(b, vendorId, filter)))
               .Where(x => x.Item2 != false && (x.b.Recorded.Count > 0 || x.b.Download is not null))
               .OrderByDescending(x => x.Item2.GetValueOrDefault())
               .ThenByDescending(x => x.b.Recorded.Count > 0)
               .ThenByDescending(x => x.b.RecordedAt)
               .ThenByDescending(x => x.b.Apps.Select(a => a.EngineVersion).DefaultIfEmpty(0u).Max())
               .ThenBy(x => x.b.Hash)
               .Select(x => x.b)
               .FirstOrDefault();

    internal static bool? Fits(SteamBucket b, uint vendorId, FossilizeFilter filter)
    {
        if (b.Hash is not { } hash)
        {
            // The root bucket is not tied to a filter hash, so it always fits.
            return true;
        }
        var per = b.Apps.Select(a => filter.Matches(hash, a, vendorId)).ToList();
        // For example, results [null, false] give false, while an empty list or all-null results
        // give null.
        return per.Contains(true) ? true : per.Contains(false) ? false : null;
    }

    /// <summary>Our copy first.</summary>
    public static List<FozSource> Sources(SteamBucket bucket, string? ours)
    {
        var list = new List<FozSource>();
        if (ours is not null)
        {
            list.Add(new(ours, FozOrigin.Ours));
        }
        list.AddRange(bucket.Recorded.Select(p => new FozSource(p, FozOrigin.SteamLocal)));
        if (bucket.Download is not null)
        {
            list.Add(new(bucket.Download, FozOrigin.SteamDownload)
                { Apps = bucket.Hash is null ? bucket.Apps.Select(a => a.Hash).ToHashSet() : null });
        }
        return list;
    }

    /// <summary>
    /// Inside a Steam library or shader cache, directly or through a link.
    /// </summary>
    public static bool Owned(string path, IEnumerable<string>? libraries = null)
    {
        var full = Path.GetFullPath(path);
        var link = LinkTarget(full);
        // Candidate forms are the full path, its ancestor-resolved form, the link target and that
        // target's resolved form, with nulls and duplicates removed.
        string[] under = [.. new[] { full, Resolved(full), link, link is null ? null : Resolved(link) }
            .OfType<string>().Distinct()];
        var libs = (libraries ?? KnownLibraries())
            .SelectMany(l => new[] { Path.GetFullPath(l), GameFiles.FinalPath(l) })
            .OfType<string>()
            .Select(l => Path.TrimEndingDirectorySeparator(l) + Path.DirectorySeparatorChar)
            .Distinct()
            .ToList();
        return under.Any(p => p.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                .Any(s => s.Equals("steamapps", StringComparison.OrdinalIgnoreCase)
                                       || s.Equals("shadercache", StringComparison.OrdinalIgnoreCase))
                           || libs.Any(l => (p + Path.DirectorySeparatorChar).StartsWith(l, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The path with its nearest resolvable ancestor replaced by that ancestor's final path.
    /// </summary>
    private static string? Resolved(string full)
    {
        var tail = new Stack<string>();
        // Walking upward, names that do not resolve are pushed on the stack. For example, with
        // /a/b/c/f where only /a/b resolves to /x/b, "c" is pushed and the result is /x/b/c/f.
        for (var dir = Path.GetDirectoryName(full); dir is not null; dir = Path.GetDirectoryName(dir))
        {
            if (GameFiles.FinalPath(dir) is { } head)
            {
                return Path.Combine([head, .. tail, Path.GetFileName(full)]);
            }
            tail.Push(Path.GetFileName(dir));
        }
        return null;
    }

    private static string? LinkTarget(string full)
    {
        try
        {
            // returnFinalTarget follows chained links; null means the path is not a link.
            return File.ResolveLinkTarget(full, returnFinalTarget: true)?.FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static List<string> KnownLibraries()
    {
        try
        {
            var root = SteamSource.Root();
            return [root, .. SteamSource.Libraries(root)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            // If Steam cannot be located, no library roots are used and Owned relies on the
            // folder-name test alone.
            return [];
        }
    }
}
