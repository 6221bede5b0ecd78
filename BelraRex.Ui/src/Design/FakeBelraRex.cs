/*
 * Implements the app's core interface over in-memory sample data: four sample games, a hidden
 * list, a queue, a set of game ids that were given keys, and three cache groups built in the
 * constructor. Per-game changes such as renames, recorder switches and cache clears go through
 * Update, which replaces the immutable GameState with a changed copy and raises GameChanged. Queue
 * calls edit the list and raise QueueChanged with the item they touched. DeleteCaches and the
 * games are tied: deleting a cache item clears CacheOnDisk on every game it lists, so GameCaches
 * then reports nothing for them. List reads hand out copies.
 */
using System.IO;
using System.Linq;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Games;

namespace BelraRex.App.Design;

/// <summary>
/// The design core behind <c>--fake</c> and <c>--screenshots</c>: sample games, a sample cache
/// inventory and a queue, all in memory, so the window runs with no GPU, launcher or data folder.
/// Deleting caches takes them out of the sample inventory; nothing on disk is touched.
/// </summary>
public sealed class FakeBelraRex : IBelraRex
{
    /// <summary>
    /// Sample paths are picked by OS when the type loads so they look native on each platform; Root
    /// is the parent of every sample install folder.
    /// </summary>
    private static readonly string Root = OperatingSystem.IsWindows() ? @"C:\Games" : "/home/player/Games";
    private static readonly string DriverDir = OperatingSystem.IsWindows()
        ? @"C:\Users\player\AppData\Local\NVIDIA\DXCache" : "/home/player/.cache/nvidia/GLCache";

    /// <summary>
    /// games keeps the visible states in list order; Update replaces entries in place, HideGame
    /// moves a game's Game into hidden, and ShowGame puts it back.
    /// </summary>
    private readonly List<GameState> games;
    private readonly List<Game> hidden = [];
    private readonly List<QueueItem> queue = [];
    /// <summary>
    /// Only records which game ids were given a key; the key text itself is not kept.
    /// </summary>
    private readonly HashSet<string> keys = [];
    /// <summary>
    /// Reassigned rather than edited, because DeleteCaches rebuilds each group as a copy whose
    /// Items leave out the deleted items.
    /// </summary>
    private List<CacheGroup> groups;

    public FakeBelraRex()
    {
        // The fourth sample passes no cache, so it gets CacheOnDisk null, no Compiled cache item,
        // and the 2_000_000_000 fallback size from Sample.
        games =
        [
            Sample("1091500", "Cyberpunk 2077", "REDengine", 5_400_000_000, GameStatus.Warmed),
            Sample("1174180", "Red Dead Redemption 2", "RAGE", 3_100_000_000, GameStatus.Ready),
            Sample("2050650", "Resident Evil 4", "RE Engine", 1_200_000_000, GameStatus.Warmed),
            Sample("1817070", "Marvel's Spider-Man Remastered", "Nixxes", null, GameStatus.NeedsRecording),
        ];
        // Resident Evil 4's cache from before its last update, kept aside.
        games[2] = games[2] with { Kept = new KeptCache(1_100_000_000, 1_100_000_000) };
        // Compiled files are dated three days back and the old-driver file sixty days back.
        var written = DateTime.UtcNow.AddDays(-3);
        var old = DateTime.UtcNow.AddDays(-60);
        // Only games with CacheOnDisk become Compiled items, each one file named after the game
        // id, sized by that cache and listing the id so DeleteCaches can clear it. For example,
        // the first sample yields one 5_400_000_000 byte item at DriverDir/1091500.bin. The
        // old-driver and other items list no game ids.
        groups =
        [
            new(CacheGroupKind.Compiled, games.Where(g => g.CacheOnDisk is not null).Select(g =>
                new CacheItem(g.Game.Name, CacheGroupKind.Compiled,
                    [new CacheFile(Path.Combine(DriverDir, g.Game.Id + ".bin"), g.CacheOnDisk!.Value, written)],
                    [g.Game.Id], [])).ToList()),
            new(CacheGroupKind.OldDriver,
                [new CacheItem("Old driver files", CacheGroupKind.OldDriver,
                    [new CacheFile(Path.Combine(DriverDir, "old", "a1b2c3d4.toc"), 640_000_000, old)], [], [])]),
            new(CacheGroupKind.Others,
            [
                new CacheItem("1a2b3c4d", CacheGroupKind.Others, [new CacheFile(Path.Combine(DriverDir, "1a2b3c4d.bin"), 48_000_000, written)], [], []),
                new CacheItem("Web browser", CacheGroupKind.Others, [new CacheFile(Path.Combine(DriverDir, "browser.bin"), 12_000_000, written)], [], []),
            ]),
        ];
        // The manual source file sits under the temp folder's belrarex-design directory, the same
        // directory the screenshot run gives the gate window.
        Manual = new ManualSource(Path.Combine(Path.GetTempPath(), "belrarex-design", ManualSource.FileName));
        // The second sample starts as the folded game, so FoldLine has a name to show.
        Folding = games[1].Game.Id;
    }

    /// <summary>
    /// The install folder is Root/name and the exe is the name with spaces removed, so "A B" gives
    /// Root/A B/AB.exe. Only Warmed samples get the version text, the date two days back and the
    /// five-minute span. The cache argument feeds both a size, which falls back to 2_000_000_000
    /// when null, and CacheOnDisk, which stays null in that case.
    /// </summary>
    private static GameState Sample(string id, string name, string engine, long? cache, GameStatus status) => new(
        new Game(id, name, Store.Steam, Path.Combine(Root, name), Path.Combine(Root, name, name.Replace(" ", "") + ".exe"), "1.0"),
        new EngineInfo(engine, "1", "", "D3D12", false, null), AntiCheat.None, status, null, 12_000,
        null, cache ?? 2_000_000_000, TimeSpan.FromMinutes(6), status == GameStatus.Warmed ? "566.36" : null,
        status == GameStatus.Warmed ? DateTimeOffset.Now.AddDays(-2) : null, status == GameStatus.Warmed ? TimeSpan.FromMinutes(5) : null,
        status != GameStatus.NeedsRecording, null, CacheOnDisk: cache);

    // ── what the design data reads (FakeDesign) ──

    /// <summary>The hand-added games.</summary>
    public ManualSource Manual { get; }

    /// <summary>No scan runs in a design run.</summary>
    public string? ScanProgress => null;

    /// <summary>The sample line shown after an update.</summary>
    public string? AfterUpdateLine => $"{games[0].Game.Name} was updated since it was compiled";

    /// <summary>The id of the game whose compile is being folded into the driver's cache.</summary>
    public string? Folding { get; set; }

    /// <summary>The folding line of one game.</summary>
    public string FoldLine(string gameId) => $"Adding {games.FirstOrDefault(g => g.Game.Id == gameId)?.Game.Name ?? gameId}'s shaders to the driver's cache";

    /// <summary>Renames a game in the sample list.</summary>
    public void RenameManualGame(string gameId, string name) => Update(gameId, g => g with { Game = g.Game with { Name = name } });

    // ── IBelraRex ──

    public IGpuVendorBackend Vendor { get; } = new FakeGpu();

    public Settings Settings { get; set; } = new(8, WarmPriority.BelowNormal, DriverUpdateMode.Ask, 2, true) { WelcomeSeen = true };

    /// <summary>
    /// Both scans return a copy of the sample list at once; the token and userRequested are not
    /// used.
    /// </summary>
    public Task<IReadOnlyList<GameState>> ScanAsync(CancellationToken ct, bool userRequested = false) => Task.FromResult(Games);
    public Task<IReadOnlyList<GameState>> RescanAsync(CancellationToken ct, bool userRequested = false) => Task.FromResult(Games);
    /// <summary>
    /// Each read copies the list, so a caller can keep it while games or the queue change.
    /// </summary>
    public IReadOnlyList<GameState> Games => games.ToList();
    public event Action<GameState>? GameChanged;
    public IReadOnlyList<QueueItem> Queue => queue.ToList();
    public event Action<QueueItem>? QueueChanged;
    public bool QueueRunning { get; private set; }
    /// <summary>
    /// Nothing compiles here, so this stays false even while QueueRunning is true.
    /// </summary>
    public bool Compiling => false;

    public void Enqueue(string gameId)
    {
        // A game is queued at most once; a second Enqueue for the same id changes nothing and
        // raises no event.
        if (queue.Any(q => q.GameId == gameId)) return;
        var item = new QueueItem(gameId, QueueStage.Waiting, null, null);
        queue.Add(item);
        QueueChanged?.Invoke(item);
    }

    /// <summary>
    /// Starting, pausing, resuming and stopping only flip QueueRunning; every item stays in the
    /// Waiting stage it was added with.
    /// </summary>
    public void StartQueue() => QueueRunning = true;
    /// <summary>
    /// All three compile modes act the same way: the game is queued and then moved to the front.
    /// </summary>
    public void Compile(string gameId) => EnqueueRightAway(gameId);
    public void CompileMax(string gameId) => EnqueueRightAway(gameId);
    public void CompileRtOnly(string gameId) => EnqueueRightAway(gameId);

    public void MoveInQueue(string gameId, int index)
    {
        // An unknown id does nothing. The index is clamped after the item is taken out, so a
        // negative index lands at the front and a large one at the end; with three items, moving
        // the first to 5 clamps to 2, the new end.
        if (queue.FindIndex(q => q.GameId == gameId) is var at and >= 0)
        {
            var item = queue[at];
            queue.RemoveAt(at);
            queue.Insert(Math.Clamp(index, 0, queue.Count), item);
            QueueChanged?.Invoke(item);
        }
    }

    public void EnqueueWhenIdle(string gameId) => Enqueue(gameId);

    public void EnqueueRightAway(string gameId)
    {
        // If the game was already queued, Enqueue does nothing, but the move still brings it to
        // the front and raises QueueChanged.
        Enqueue(gameId);
        MoveInQueue(gameId, 0);
    }

    public void CheckPlansNow() { }

    public void Remove(string gameId)
    {
        // QueueChanged is raised only when the game was actually in the queue and removed.
        if (queue.Find(q => q.GameId == gameId) is { } item && queue.Remove(item)) QueueChanged?.Invoke(item);
    }

    public void PauseQueue() => QueueRunning = false;
    public void ResumeQueue() => QueueRunning = true;
    public void StopQueue() => QueueRunning = false;
    /// <summary>
    /// No game goes stale here, so both stale lists are empty and no notice is asked for.
    /// </summary>
    public IReadOnlyList<GameState> StaleGames() => [];
    public IReadOnlyList<GameState> DriverStaleGames() => [];
    public void DismissStale() { }
    public bool ShouldNotifyStale() => false;
    public void ApplyDriverUpdateMode() { }

    /// <summary>
    /// Every key is accepted with an empty problem list, and HasEncryptionKey reports true for that
    /// game until RemoveEncryptionKey.
    /// </summary>
    public (bool, IReadOnlyList<string>) SetEncryptionKey(string gameId, string key) { keys.Add(gameId); return (true, []); }
    public bool HasEncryptionKey(string gameId) => keys.Contains(gameId);
    public void RemoveEncryptionKey(string gameId) => keys.Remove(gameId);

    /// <summary>
    /// A game with CacheOnDisk yields one driver cache part at DriverDir/id.bin with those bytes.
    /// Asking for the game's own precache, or for a game with no cache or an unknown id, yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<CachePart> GameCaches(string gameId, bool gamePrecache = false) =>
        games.FirstOrDefault(g => g.Game.Id == gameId)?.CacheOnDisk is { } bytes && !gamePrecache
            ? [new CachePart("Driver cache", [Path.Combine(DriverDir, gameId + ".bin")], bytes)] : [];

    public bool ClearGameCache(string gameId, bool gamePrecache = false)
    {
        // Returns false when there is nothing to clear. Otherwise CacheOnDisk is nulled through
        // Update, so a second call returns false.
        if (GameCaches(gameId, gamePrecache).Count == 0) return false;
        Update(gameId, g => g with { CacheOnDisk = null });
        return true;
    }

    public void SetCarefulCompile(string gameId, bool on) { }
    public void SetNewShadersMode(string gameId, NewShadersMode? value) { }
    /// <summary>
    /// Recorder switches and overrides only change fields on the record; RefreshGame keeps the
    /// state as it is but still raises GameChanged through Update.
    /// </summary>
    public void InstallRecorder(string gameId) => Update(gameId, g => g with { RecorderInstalled = true });
    public void UninstallRecorder(string gameId) => Update(gameId, g => g with { RecorderInstalled = false });
    public void RefreshGame(string gameId) => Update(gameId, g => g);
    public void RefreshCacheSizes() { }
    public void SetRecorderOverride(string gameId, RecorderOverride value) => Update(gameId, g => g with { RecorderOverride = value });
    public void SetRecordAlongsideMod(string gameId, bool on) => Update(gameId, g => g with { RecordAlongsideMod = on });
    public void SetOfflineRecording(string gameId, bool on) { }
    public Task StartOfflineSession(string gameId, bool confirmed) => Task.CompletedTask;
    public Task<AntiCheatCheck> CheckAntiCheatAsync(string gameId) => Task.FromResult(new AntiCheatCheck(AntiCheat.None, false));
    public Task StartRiskSession(string gameId, bool confirmed, AntiCheat shown) => Task.CompletedTask;
    public void SetAlwaysRecord(string gameId, bool on, bool confirmed, AntiCheat shown) { }
    public void ReconcileRecorders(string gameId = null) { }

    /// <summary>
    /// The preview always reports the game as new, while AddManualGame checks the list.
    /// </summary>
    public ManualAdd PreviewManualGame(string exePath) => new(ManualGame(exePath), false);
    public string ManualFolderProblem(string exePath, string installDir) => null;

    public ManualAdd AddManualGame(string exePath, string installDir = null)
    {
        var game = ManualGame(exePath);
        // The id is taken from the lowercased file name, so adding the same exe again, or another
        // exe with that name in any case, reports existed and adds nothing. A new game starts as
        // NeedsRecording with its other fields empty and raises GameChanged.
        var existed = games.Any(g => g.Game.Id == game.Id);
        if (!existed)
        {
            var state = new GameState(game, null, AntiCheat.None, GameStatus.NeedsRecording, null, null, null, null, null, null, null, null, false, null);
            games.Add(state);
            GameChanged?.Invoke(state);
        }
        return new(game, existed);
    }

    /// <summary>
    /// For example, /games/Foo/Foo.exe gives id manual-foo, name Foo and install folder /games/Foo.
    /// </summary>
    private static Game ManualGame(string exePath) => new("manual-" + Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant(),
        Path.GetFileNameWithoutExtension(exePath), Store.Manual, Path.GetDirectoryName(exePath) ?? "", exePath);

    /// <summary>
    /// Only hand-added games are removed; a store game with the same id stays.
    /// </summary>
    public void RemoveManualGame(string gameId) => games.RemoveAll(g => g.Game.Id == gameId && g.Game.Store == Store.Manual);

    public void HideGame(string gameId)
    {
        // Only the Game is kept aside, so ShowGame brings the game back as Ready with the rest of
        // its state reset. An unknown id does nothing.
        if (games.Find(g => g.Game.Id == gameId) is not { } s) return;
        games.Remove(s);
        hidden.Add(s.Game);
    }

    public void ShowGame(string gameId)
    {
        if (hidden.Find(g => g.Id == gameId) is not { } game) return;
        hidden.Remove(game);
        games.Add(new GameState(game, null, AntiCheat.None, GameStatus.Ready, null, null, null, null, null, null, null, null, false, null));
    }

    public IReadOnlyList<Game> HiddenGames => hidden.ToList();
    public bool ClearRecording(string gameId) => false;

    /// <summary>
    /// The single folder takes the sum of every group's bytes; only groups that still have items
    /// are returned, so a group emptied by DeleteCaches drops out.
    /// </summary>
    public CacheInventory CacheInventory() => new(
        [new CacheFolder("NVIDIA shader cache", DriverDir, true, null, false, groups.Sum(g => g.Bytes), 20_000_000_000)],
        groups.Where(g => g.Items.Count > 0).ToList(), DateTime.UtcNow.AddDays(-20));

    public CacheDeleteResult DeleteCaches(IReadOnlyList<CacheItem> items)
    {
        // Deleted items are filtered out of every group by set membership. Each game id the items
        // list loses its CacheOnDisk, and the result totals the items' bytes and file counts.
        var gone = items.ToHashSet();
        groups = groups.Select(g => g with { Items = g.Items.Where(i => !gone.Contains(i)).ToList() }).ToList();
        foreach (var id in items.SelectMany(i => i.GameIds)) Update(id, g => g with { CacheOnDisk = null });
        return new(items.Sum(i => i.Bytes), items.Sum(i => i.Files.Count), []);
    }

    /// <summary>
    /// Sums the OldDriver groups only.
    /// </summary>
    public long OldDriverBytes() => groups.Where(g => g.Kind == CacheGroupKind.OldDriver).Sum(g => g.Bytes);
    public void SetApiOverride(string gameId, DxApi? value) { }
    public void SetGameMaximum(string gameId, bool on) { }
    public void SetGameRayTracing(string gameId, bool? on) { }
    public void SetGameTraversal(string gameId, bool? on) { }
    public void SetGameCacheCap(string gameId, int? gb) { }
    public void SetGameLeftOutOfAddAll(string gameId, bool on) { }
    public void SetGameUseShared(string gameId, bool? on) { }
    /// <summary>
    /// Every before/after step does nothing and the blocked text never changes, so only
    /// BeforeAfterReport yields data.
    /// </summary>
    public string BeforeAfterBlocked(string gameId) => "A design run doesn't measure games.";
    public void StartBeforeAfter(string gameId, int minutes, bool overlay = true, bool max = false) { }
    public void BeforeAfterRecorderReady(string gameId) { }
    public void ContinueBeforeAfter(string gameId) { }
    public void RecordAfterAgain(string gameId) { }
    public void EndBeforeAfter(string gameId, bool compile) { }
    public BeforeAfterResult BeforeAfterReport(string gameId)
    {
        // Ten minutes before the compile with 40 shader stutters, ten after with 3; the same other hitches both times.
        var before = Session(DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds(), 40, 1);
        var after = Session(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 3, 2);
        return new(before, after, BeforeAfter.Compare(before, after));
    }

    private static SessionSnapshot Session(long launch, int shaders, int seed)
    {
        const double startup = 30_000, duration = 630_000;
        var random = new Random(seed);
        // Shader hitches fall at random between 30_000 and 620_000 ms and last 40 to 200 ms. Six
        // other hitches of 35 ms sit 90 s apart from 50 s on, and one 2_500 ms loading hitch sits
        // at 300 s, all sorted by time. The peaks cover 630 seconds: a second with non-loading
        // hitches takes the largest of them, and any other second takes a random 7 to 10 ms, so
        // the loading hitch never shows as a peak.
        var hitches = Enumerable.Range(0, shaders).Select(_ => new Hitch(TimeSpan.FromMilliseconds(startup + random.NextDouble() * 590_000), 40 + random.NextDouble() * 160, HitchCause.Shader))
            .Concat(Enumerable.Range(0, 6).Select(i => new Hitch(TimeSpan.FromMilliseconds(startup + 90_000 * i + 20_000), 35, HitchCause.Other)))
            .Append(new Hitch(TimeSpan.FromMilliseconds(300_000), 2_500, HitchCause.Loading)).OrderBy(h => h.At).ToList();
        // One peak a second: the frame time about 8 ms, and the hitch of that second where there is one.
        var peaks = Enumerable.Range(0, (int)(duration / 1000)).Select(s => (float)(hitches.Where(h => (int)(h.At.TotalMilliseconds / 1000) == s && h.Cause != HitchCause.Loading)
            .Select(h => h.Ms).DefaultIfEmpty(7 + random.NextDouble() * 3).Max())).ToList();
        // The shader count also sets two counters, 9_000 - shaders × 100 and shaders × 12: 5_000
        // and 480 for the 40 before, 8_700 and 36 for the 3 after.
        return new(SessionSnapshot.Version, launch, duration, startup, 70_000, 52, 600, 117, hitches, peaks,
            new(9_000 - shaders * 100, shaders * 12L, 400, 20_000, 0, 0), "nvidia-566.36", "566.36", "1.0", null, "2560x1440 R10G10B10A2", CleanExit: true);
    }
    /// <summary>
    /// No report is ever marked sent, and the sends complete at once with fixed text. ProblemReport
    /// joins the page lines as "Title: Line", one per line.
    /// </summary>
    public CompatSent ReportSent(string gameId) => null;
    public Task<string> SendReportAsync(string gameId, CompatChoice choice, bool frameGen, bool upscaler, bool mods, CancellationToken ct = default) => Task.FromResult("sent");
    public string ProblemReport(string gameId, string store, IReadOnlyList<(string Line, string Title)> page, bool withLog) =>
        string.Join(Environment.NewLine, page.Select(p => $"{p.Title}: {p.Line}"));
    public Task<(string Sent, string Receipt)> SendProblemAsync(string gameId, string message, string report, CancellationToken ct = default) =>
        Task.FromResult(("sent", "design-run"));
    public IReadOnlyList<SentProblem> ProblemsSent() => [];

    private void Update(string gameId, Func<GameState, GameState> change)
    {
        // An unknown id is ignored with no event; otherwise the state at that index is replaced
        // and GameChanged gets the new state.
        if (games.FindIndex(g => g.Game.Id == gameId) is not (var at and >= 0)) return;
        games[at] = change(games[at]);
        GameChanged?.Invoke(games[at]);
    }

    /// <summary>A sample NVIDIA card with a 10 GB cache limit.</summary>
    private sealed class FakeGpu : IGpuVendorBackend
    {
        public GpuVendor Vendor => GpuVendor.Nvidia;
        /// <summary>
        /// 12L &lt;&lt; 30 is 12 × 2^30 bytes.
        /// </summary>
        public GpuInfo Gpu { get; } = new(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4070", "566.36", 12L << 30);
        public VendorCaps Caps { get; } = new("nvidia", true, false, false, false, RtCacheGranularity.WholeObject, false, null, "app-name", null, null, null);
        /// <summary>
        /// Usage and limit are constants, so deleting caches leaves them as they are.
        /// </summary>
        public CacheUsage GetCacheUsage() => new(6_300_000_000);
        public CacheLimit GetCacheLimit() => new(10_000_000_000);
    }
}
