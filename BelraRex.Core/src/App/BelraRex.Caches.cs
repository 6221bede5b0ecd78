using System.Globalization;
using BelraRex.Core.Games;
using BelraRex.Core.Vendors;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core.App;

// The caches on this computer, for the Cache page and a game's own: the driver's shader cache
// folders, split by the game each key belongs to; what earlier compiles and versions left; and
// their deletion.
public sealed partial class BelraRex
{
    /// <summary>The driver's shader caches for this machine's GPU (its own first, then NVIDIA's old driver's) and the folders they live in; none where the GPU has none the app reads.</summary>
    private (IReadOnlyList<IAppCache> Caches, IReadOnlyList<(string Label, string Path)> Folders) DriverCache()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var gamesDir = Path.Combine(Store.Dir, "games");
        if (MesaLinux.Is(Vendor.Caps))
        {
            var root = SteamSource.Root();
            return ([new MesaLinuxAppCache(strict => MesaLinux.SteamGames(root, strict))],
                [.. SteamSource.Libraries(root).Select(l => ("Steam shader caches", Path.Combine(l, "steamapps", "shadercache")))]);
        }
        if (Vendor.Caps.Profile == NvidiaLinux.Profile)
            return ([new NvidiaLinuxAppCache(gamesDir)], [("NVIDIA shader caches", gamesDir)]);
        return Vendor switch
        {
            AmdBackend a => ([a.AppCache], [("AMD DXC cache", a.AppCache.Dir)]),
            { Vendor: GpuVendor.Nvidia } => ([new NvidiaAppCache(Path.Combine(local, "NVIDIA", "DXCache"), Path.Combine(local, "NVIDIA", "GLCache")),
                    new NvidiaAppCache(Path.Combine([local, .. NvidiaAppCache.LegacyTail]))],
                [("NVIDIA DXCache", Path.Combine(local, "NVIDIA", "DXCache")), ("NVIDIA GLCache", Path.Combine(local, "NVIDIA", "GLCache"))]),
            { Vendor: GpuVendor.Intel } => ([new IntelAppCache(Path.Combine(Path.GetDirectoryName(local)!, "LocalLow", "Intel", "ShaderCache"))],
                [("Intel shader cache", Path.Combine(Path.GetDirectoryName(local)!, "LocalLow", "Intel", "ShaderCache"))]),
            _ => ([], []),
        };
    }

    /// <summary>The game a driver cache key is of: a Steam app id's game, a game folder's in the data folder, or one whose record learned the key.</summary>
    private string? GameOfKey(string key, IReadOnlyList<(string Id, GameRecord Record)> records)
    {
        if (uint.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var app))
            return SteamShortcuts.AppId(SteamShortcuts.IdOf(app)) is not null ? SteamShortcuts.IdOf(app) : SteamSource.IdPrefix + key;
        if (Vendor.Caps.Profile == NvidiaLinux.Profile && key.Split('/')[0] is var folder)
            return records.FirstOrDefault(r => Path.GetFileName(Store.GameDir(r.Id)) == folder).Id;
        return records.FirstOrDefault(r => r.Record.CacheKeys.Contains(key)).Id;
    }

    private static CacheFile FileOf(FileInfo f) => new(f.FullName, f.Length, f.LastWriteTimeUtc);

    public CacheInventory CacheInventory()
    {
        var (caches, folders) = DriverCache();
        var records = Records().ToList();
        var listedNow = games.Select(s => s.Game).Concat(hidden).ToDictionary(g => g.Id);
        var items = new List<CacheItem>();
        foreach (var cache in caches)
        {
            foreach (var byGame in cache.AllKeys().GroupBy(k => GameOfKey(k, records)))
            {
                foreach (var key in byGame)
                {
                    var files = cache.FilesOf([key]).Where(f => f.Exists).Select(FileOf).ToList();
                    if (files.Count == 0) continue;
                    var id = byGame.Key;
                    var (kind, name) =
                        key.StartsWith(NvidiaAppCache.LegacyPrefix, StringComparison.Ordinal) ? (CacheGroupKind.OldDriver, key[NvidiaAppCache.LegacyPrefix.Length..])
                        : id is not null && listedNow.TryGetValue(id, out var g) ? (CacheGroupKind.Installed, g.Name)
                        : id is not null && records.FirstOrDefault(r => r.Id == id).Record is { } r ? (CacheGroupKind.Uninstalled, r.WarmedExeName ?? (r.RecorderExe is { } e ? Path.GetFileName(e) : id))
                        : (CacheGroupKind.Unattributed, key);
                    items.Add(new CacheItem(name, kind, files, id is null ? [] : [id], []));
                }
            }
        }
        // The folders an earlier version's cache was kept in, when the user chose to keep it.
        foreach (var (id, r) in records)
            foreach (var dir in (r.OldPlansFoldersKept ?? []).Where(Directory.Exists))
                items.Add(new CacheItem(listedNow.TryGetValue(id, out var g) ? g.Name : id, CacheGroupKind.OldBuild,
                    [.. new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Select(FileOf)], [id], [], dir, ByFiles: true));

        var groups = items.GroupBy(i => i.Kind).OrderBy(g => g.Key)
            .Select(g => new CacheGroup(g.Key, [.. g.OrderByDescending(i => i.Bytes)])).ToList();
        var shown = folders.Select(f =>
        {
            var exists = Directory.Exists(f.Path);
            // Final only when a link leads elsewhere; a link whose target is gone doesn't exist as a folder.
            var final = exists ? GameFiles.FinalPath(f.Path) : null;
            var bytes = items.SelectMany(i => i.Files).Where(x => GameFiles.Inside(f.Path, x.Path)).Sum(x => x.Length);
            return new CacheFolder(f.Label, f.Path, exists, final != Path.GetFullPath(f.Path) ? final : null,
                !exists && new DirectoryInfo(f.Path).LinkTarget is not null, bytes, Vendor.GetCacheLimit().Bytes);
        }).ToList();
        return new CacheInventory(shown, groups);
    }

    public CacheDeleteResult DeleteCaches(IReadOnlyList<CacheItem> items)
    {
        long bytes = 0;
        var files = 0;
        var skipped = new List<string>();
        foreach (var item in items.Where(i => !i.Kept))
        {
            foreach (var f in item.Files)
            {
                try
                {
                    if (!File.Exists(f.Path)) continue;
                    File.Delete(f.Path);
                    bytes += f.Length;
                    files++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped.Add(f.Path); }
            }
            // A kept folder of an earlier version goes whole once its files have.
            if (item.Kind == CacheGroupKind.OldBuild && item.Note is { } dir && item.GameIds is [var id])
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped.Add(dir); }
                Change(id, r => r.OldPlansFoldersKept = r.OldPlansFoldersKept?.Where(d => d != dir).ToList() is { Count: > 0 } rest ? rest : null);
            }
        }
        Say($"caches: {files} files deleted ({Format.Bytes(bytes)}), {skipped.Count} in use");
        RefreshCacheSizes();
        return new CacheDeleteResult(bytes, files, skipped);
    }

    public long OldDriverBytes() => CacheInventory().Bytes(CacheGroupKind.OldDriver);

    /// <summary>What clearing everything deletes, said before it is done.</summary>
    public static string EverythingWarning(CacheInventory inventory, bool includeOthers)
    {
        var doomed = inventory.Everything(includeOthers);
        var games = doomed.Where(i => i.Kind == CacheGroupKind.Installed).Select(i => i.Name).Distinct().Count();
        return $"This deletes {Format.Bytes(doomed.Sum(i => i.Bytes))} of shader caches"
            + (games > 0 ? $", the compiled caches of {games} installed game{(games == 1 ? "" : "s")} among them: they stutter again until compiled again." : ".")
            + (includeOthers ? " Other apps and games build theirs again as they run." : "");
    }

    /// <summary>The files of a game's driver cache, one part to a key; or of its own precache (vkd3d's, kept in its folder).</summary>
    public IReadOnlyList<CachePart> GameCaches(string gameId, bool gamePrecache = false)
    {
        if (gamePrecache)
        {
            var dir = Path.Combine(Store.GameDir(gameId), "proton-cache", "vkd3d");
            var files = Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList() : [];
            return files.Count == 0 ? [] : [new CachePart("vkd3d", [.. files.Select(f => f.FullName)], files.Sum(f => f.Length))];
        }
        // The driver's own cache: what NVIDIA's old driver left is no game's now.
        if (DriverCache().Caches is not [var cache, ..]) return [];
        var records = Records().ToList();
        return [.. cache.AllKeys().Where(k => GameOfKey(k, records) == gameId)
            .Select(k => (Key: k, Files: cache.FilesOf([k]).Where(f => f.Exists).ToList()))
            .Where(p => p.Files.Count > 0)
            .Select(p => new CachePart(cache.NameOf(p.Files[0]), [.. p.Files.Select(f => f.FullName)], p.Files.Sum(f => f.Length)))];
    }

    public bool ClearGameCache(string gameId, bool gamePrecache = false)
    {
        var parts = GameCaches(gameId, gamePrecache);
        var removed = DeleteCaches([.. parts.Select(p => new CacheItem(p.Name, CacheGroupKind.Installed,
            [.. p.Files.Select(f => new CacheFile(f, new FileInfo(f).Length, default))], [gameId], []))]);
        return removed.Files > 0;
    }

    /// <summary>Deletes the game's recording and the Vulkan inboxes it was gathered in; the orphans found are counted, never deleted.</summary>
    public bool ClearRecording(string gameId)
    {
        var r = Store.LoadGame(gameId);
        var any = false;
        foreach (var file in new[] { VulkanPlan.RecordingFile, RecordingDb }.Select(f => Path.Combine(Store.GameDir(gameId), f)))
            if (File.Exists(file)) { File.Delete(file); any = true; }
        foreach (var inbox in (r?.VulkanInboxes ?? []).Append(r?.RecordingInbox).OfType<string>())
            if (Directory.Exists(inbox) && !(r?.RecorderOrphans.Contains(inbox) ?? false)) { Directory.Delete(inbox, true); any = true; }
        if (r is not null)
            Change(gameId, x => (x.RecordedPipelines, x.RecordingImportedAt, x.RecordingIndexHash) = (null, null, null));
        Say($"recording of {gameId} {(any ? "deleted" : "wasn't there")}");
        return any;
    }

    /// <summary>What AMD's Windows driver cache kept aside for a game; null where nothing can be kept.</summary>
    private AmdKept? Kept(string gameId) => OperatingSystem.IsWindows() && Vendor is AmdBackend a
        ? new AmdKept(a.AppCache.Dir, Path.Combine(Store.GameDir(gameId), "kept"))
        : null;

    /// <summary>What is kept aside for the game, as its state shows it; null where nothing is.</summary>
    private KeptCache? KeptOf(string gameId) => Kept(gameId) is { Any: true } kept && kept.Read() is var s && kept.Size() is var (bytes, frees)
        ? new KeptCache(bytes, frees, s.PutBackAt, s.Unkept, s.HeldBy, s.Late)
        : null;

    /// <summary>After a compile, keeps the game's entries of AMD's cache aside, when the settings ask it.</summary>
    private void KeepAside(string gameId)
    {
        if (!Settings.KeepCachesAside || Vendor is not AmdBackend a || Kept(gameId) is not { } kept) return;
        var records = Records().ToList();
        var keys = a.AppCache.AllKeys().Where(k => GameOfKey(k, records) == gameId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (AmdKept.Usable(a.AppCache.Dir, kept.Dir)) kept.Keep(a.AppCache.FilesOf(keys).Select(f => f.Name), keys, Vendor.Gpu.DriverVersion);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say($"{gameId}: its cache wasn't kept aside: {e.Message}"); }
    }

    /// <summary>Deletes what was kept aside for the game.</summary>
    public void DropKeptCache(string gameId)
    {
        if (Kept(gameId) is { Any: true } kept) kept.Drop();
        if (Find(gameId) is { } s) Put(s with { Kept = KeptOf(gameId) });
    }

    /// <summary>Puts what was kept aside for the game back where the driver reads it.</summary>
    public void PutBackKept(string gameId)
    {
        if (Kept(gameId) is { Any: true } kept) kept.PutBack(_ => true, late: false, DateTimeOffset.Now);
        if (Find(gameId) is { } s) Put(s with { Kept = KeptOf(gameId) });
    }

    // ── earlier versions' D3D12 caches ──

    /// <summary>Where the D3D12 runtime keeps a game's shader cache: the user's on Windows, the game's Proton prefix's under Steam on Linux.</summary>
    private static string? D3DSCacheRoot(Game g)
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        return MesaLinux.SteamApps(g.InstallDir) is { } apps && SteamSource.AppId(g.Id) is { } app
            ? Path.Combine(apps, "compatdata", app.ToString(CultureInfo.InvariantCulture), "pfx", "drive_c", "users", "steamuser", "AppData", "Local", "D3DSCache")
            : null;
    }

    /// <summary>The game's D3D12 cache folders of earlier versions: its folders other than the one its exe writes now.</summary>
    private List<string> Orphaned(Game g)
    {
        if (D3DSCacheRoot(g) is not { } root) return [];
        var now = D3DSCache.GameFolder(root, g)?.Dir;
        return [.. D3DSCache.FoldersOf(root, g).Where(d => d != now)];
    }

    private static long FolderBytes(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>The question about a game's cache left by earlier versions; null when there is none, or the answer was to keep it.</summary>
    public (string Path, string Text, bool Compile)? OldPlansNotice(string gameId)
    {
        if (Find(gameId) is not { } s) return null;
        var kept = Store.LoadGame(gameId)?.OldPlansFoldersKept ?? [];
        var old = Orphaned(s.Game).Where(d => !kept.Contains(d)).ToList();
        if (old.Count == 0) return null;
        return (Path.GetDirectoryName(old[0])!,
            $"Earlier versions of {s.Game.Name} left {Format.Bytes(old.Sum(FolderBytes))} of shader cache the game doesn't read any more.",
            s.WarmedAt is not null);
    }

    /// <summary>Keeps the answer: kept folders aren't asked about again.</summary>
    public void OldPlansAnswered(string gameId, bool keep)
    {
        if (Find(gameId) is not { } s) return;
        var old = Orphaned(s.Game);
        Change(gameId, r =>
        {
            r.OldPlansFoldersKept = keep ? old : null;
            r.OldPlansKept = keep ? old.Sum(FolderBytes) : null;
        });
    }

    /// <summary>Deletes the game's D3D12 cache folders of earlier versions; how many went.</summary>
    public int DeleteOrphanedD3DSCache(string gameId)
    {
        if (Find(gameId) is not { } s) return 0;
        var gone = 0;
        foreach (var dir in Orphaned(s.Game))
        {
            try { Directory.Delete(dir, true); gone++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say($"{dir} stays: {e.Message}"); }
        }
        return gone;
    }
}
