using BelraRex.Core.App;

namespace BelraRex.Core;

/// The whole app: driver → scan → cache → queue → warmer. Both frontends use this.
public interface IBelraRex
{
    /// <summary>The connected GPU family.</summary>
    IGpuVendorBackend Vendor { get; }

    /// <summary>The app's settings. A change is a changed copy set here.</summary>
    Settings Settings { get; set; }

    /// <summary>Finds the games on this computer; <paramref name="userRequested"/> marks a scan the user asked for.</summary>
    Task<IReadOnlyList<GameState>> ScanAsync(CancellationToken ct, bool userRequested = false);

    /// <summary>
    /// Drops the cached scan and rescans — the way to pick up a new title without restarting.
    /// </summary>
    Task<IReadOnlyList<GameState>> RescanAsync(CancellationToken ct, bool userRequested = false);

    /// <summary>Games found by <see cref="ScanAsync"/>.</summary>
    IReadOnlyList<GameState> Games { get; }

    /// <summary>Raised when one game's cache changes.</summary>
    event Action<GameState> GameChanged;

    /// <summary>What is waiting to compile, in order.</summary>
    IReadOnlyList<QueueItem> Queue { get; }

    /// <summary>Raised when the line changes.</summary>
    event Action<QueueItem> QueueChanged;

    /// <summary>Whether the line is compiling now.</summary>
    bool QueueRunning { get; }

    /// <summary>
    /// True while a compile is running, as distinct from the queue merely having lines waiting.
    /// </summary>
    bool Compiling { get; }

    /// <summary>Adds a game to the queue.</summary>
    void Enqueue(string gameId);

    /// <summary>Starts working the queue.</summary>
    void StartQueue();

    /// <summary>Compile one game at once; Compile-now and Compile-Max differ
    /// only in the cache cap the caller already set.</summary>
    void Compile(string gameId);
    /// <summary>
    /// Compiles one game at once at the largest cache size.
    /// </summary>
    void CompileMax(string gameId);
    /// <summary>
    /// Compiles one game at once, covering ray-tracing shaders only.
    /// </summary>
    void CompileRtOnly(string gameId);

    /// Reorder a queued game to exactly this position (0 = the next one running).
    void MoveInQueue(string gameId, int index);

    /// Ask that a game be compiled when this computer is idle.
    void EnqueueWhenIdle(string gameId);

    /// Compile this game next.
    void EnqueueRightAway(string gameId);

    /// <summary>
    /// Runs a plan check now; the lines it adds carry PlanCheck set.
    /// </summary>
    void CheckPlansNow();

    /// <summary>
    /// Takes a game out of the queue.
    /// </summary>
    void Remove(string gameId);

    /// <summary>
    /// Pause holds the queue where it is so Resume can carry on from there; Stop ends the run.
    /// </summary>
    void PauseQueue();
    void ResumeQueue();
    void StopQueue();

    /// <summary>Last cached results whose game or driver changed since.</summary>
    IReadOnlyList<GameState> StaleGames();

    /// <summary>Last cached results whose driver version changed since.</summary>
    IReadOnlyList<GameState> DriverStaleGames();

    /// <summary>
    /// Sets aside the current stale list until something changes again.
    /// </summary>
    void DismissStale();

    /// <summary>
    /// Whether the stale results are worth a notice now.
    /// </summary>
    bool ShouldNotifyStale();

    /// <summary>
    /// Applies the settings' choice of what to do when the driver version changes.
    /// </summary>
    void ApplyDriverUpdateMode();

    (bool, IReadOnlyList<string>) SetEncryptionKey(string gameId, string key);

    /// <summary>
    /// Whether a key is stored for this game; the key itself is never returned.
    /// </summary>
    bool HasEncryptionKey(string gameId);

    /// <summary>
    /// Forgets the game's stored key.
    /// </summary>
    void RemoveEncryptionKey(string gameId);

    /// <summary>
    /// The cache parts held for a game; gamePrecache selects the game's own precache instead of the
    /// driver cache.
    /// </summary>
    IReadOnlyList<CachePart> GameCaches(string gameId, bool gamePrecache = false);

    /// <summary>
    /// Deletes the cache that GameCaches would list for the same arguments; false when nothing was
    /// removed.
    /// </summary>
    bool ClearGameCache(string gameId, bool gamePrecache = false);

    /// <summary>
    /// Turns careful compiling on or off for one game.
    /// </summary>
    void SetCarefulCompile(string gameId, bool on);

    /// <summary>
    /// Null returns the game to the app-wide new-shaders setting.
    /// </summary>
    void SetNewShadersMode(string gameId, NewShadersMode? value);

    /// <summary>Install or remove a game's recorder.</summary>
    void InstallRecorder(string gameId);
    /// <summary>
    /// The mirror of InstallRecorder; see RemoveRecordersFromAllGames for removing every recorder
    /// at once.
    /// </summary>
    void UninstallRecorder(string gameId);

    /// <summary>Redetect one game in place: exe, cache, driver folder.</summary>
    void RefreshGame(string gameId);

    /// <summary>Recount cache sizes only.</summary>
    void RefreshCacheSizes();

    /// <summary>
    /// Overrides the recorder choice for this game alone.
    /// </summary>
    void SetRecorderOverride(string gameId, RecorderOverride value);

    /// <summary>
    /// Lets the recorder run alongside a mod already in the game.
    /// </summary>
    void SetRecordAlongsideMod(string gameId, bool on);

    /// <summary>
    /// Turns offline recording on or off for a game; StartOfflineSession begins a session.
    /// </summary>
    void SetOfflineRecording(string gameId, bool on);

    /// <summary>Starts offline recording for a game.
    /// <paramref name="confirmed"/> is the one-tap confirm.</summary>
    Task StartOfflineSession(string gameId, bool confirmed);

    /// <summary>Checks a game for anti-cheat.</summary>
    Task<AntiCheatCheck> CheckAntiCheatAsync(string gameId);

    /// <summary>Like <see cref="StartOfflineSession"/>, but for when the check is shown first.</summary>
    Task StartRiskSession(string gameId, bool confirmed, AntiCheat shown);

    /// <summary>
    /// Sets or clears permanent recording.
    /// <paramref name="confirmed"/> is the one-tap confirm;
    /// <paramref name="shown"/> is a check the screen's page still waits on.
    /// </summary>
    void SetAlwaysRecord(string gameId, bool on, bool confirmed, AntiCheat shown);

    /// <summary>Brings the set-aside recorder lines in line with the setting — every game, or one
    /// game.</summary>
    void ReconcileRecorders(string gameId = null);

    /// <summary>Looks at a game exe about to be added by hand and names the title it seems to be.</summary>
    ManualAdd PreviewManualGame(string exePath);

    /// <summary>
    /// What is wrong with the folder of a hand-added game; <c>null</c> when the folder is fine.
    /// </summary>
    string ManualFolderProblem(string exePath, string installDir);

    /// <summary>
    /// Adds an exe that was not found.
    /// </summary>
    ManualAdd AddManualGame(string exePath, string installDir = null);

    /// <summary>Removes a game that was added by hand — the mirror of <see cref="AddManualGame"/>.</summary>
    void RemoveManualGame(string gameId);

    /// <summary>Hides a game from the window — the same as the card's ✕.</summary>
    void HideGame(string gameId);

    /// <summary>Brings a game back to the window and the full scan.</summary>
    void ShowGame(string gameId);

    /// <summary>Hidden games.</summary>
    IReadOnlyList<Game> HiddenGames { get; }

    /// <summary>
    /// Deletes what was recorded for a game; false when there was nothing to delete.
    /// </summary>
    bool ClearRecording(string gameId);

    /// <summary>The caches on this computer, for Maintenance.</summary>
    CacheInventory CacheInventory();

    /// <summary>
    /// Deletes the chosen items from CacheInventory; the result reports what went and what stayed.
    /// </summary>
    CacheDeleteResult DeleteCaches(IReadOnlyList<CacheItem> items);

    /// <summary>Bytes held in this driver's earlier install folders.</summary>
    long OldDriverBytes();

    /// <summary>Sets a game's API. Null lets the game report it itself.</summary>
    void SetApiOverride(string gameId, DxApi? value);

    /// <summary>Compiles everything this game's shaders could need.</summary>
    void SetGameMaximum(string gameId, bool on);

    /// <summary>Sets compiling ray tracing for this game only; null returns to the app choice.</summary>
    void SetGameRayTracing(string gameId, bool? on);

    /// <summary>
    /// Null returns this game to the app-wide choice, as with SetGameRayTracing.
    /// </summary>
    void SetGameTraversal(string gameId, bool? on);

    /// <summary>Raises or lowers this game's own cap above the shader-cache setting;
    /// null is back to that setting.</summary>
    void SetGameCacheCap(string gameId, int? gb);

    /// <summary>Keeps this game out of Add-all; a deliberate Warm-now still goes.</summary>
    void SetGameLeftOutOfAddAll(string gameId, bool on);

    /// <summary>On lets Steam-owned queued games use the Shared Pipeline Database;
    /// null returns to the app setting.</summary>
    void SetGameUseShared(string gameId, bool? on);

    /// <summary>Why this game's Before/After can't run now, or null — the card button's gate
    /// and its blocked-popup lines, so both frontends say it in one place.</summary>
    string BeforeAfterBlocked(string gameId);

    /// <summary>Starts a Before/After — a timed measurement that stops itself at
    /// <paramref name="minutes"/>; <see cref="EndBeforeAfter"/> ends it early.
    /// <paramref name="overlay"/> draws the score overlay on the game;
    /// <paramref name="max"/> compiles at the biggest size.</summary>
    void StartBeforeAfter(string gameId, int minutes, bool overlay = true, bool max = false);

    /// <summary>
    /// Tells a running Before/After that the game's recorder is in place, so the measurement can go
    /// on.
    /// </summary>
    void BeforeAfterRecorderReady(string gameId);

    /// <summary>Continues the measurement where it left off.</summary>
    void ContinueBeforeAfter(string gameId);

    /// <summary>
    /// Records the After half again, keeping the Before already taken.
    /// </summary>
    void RecordAfterAgain(string gameId);

    /// <summary>Ends the Before/After whenever the user chooses.</summary>
    void EndBeforeAfter(string gameId, bool compile);

    /// <summary>The game's latest finished run, if any finished.</summary>
    BeforeAfterResult BeforeAfterReport(string gameId);

    /// <summary>The receipt of the game's last compatibility report, if one was sent.</summary>
    CompatSent ReportSent(string gameId);

    /// <summary>Sends a compatibility report for a game.</summary>
    Task<string> SendReportAsync(string gameId, CompatChoice choice, bool frameGen, bool upscaler,
        bool mods, CancellationToken ct = default);

    /// <summary>Builds a game's problem report as plain text.</summary>
    string ProblemReport(string gameId, string store,
        IReadOnlyList<(string Line, string Title)> page, bool withLog);

    /// <summary>Sends a problem report.</summary>
    Task<(string Sent, string Receipt)> SendProblemAsync(string gameId,
        string message, string report, CancellationToken ct = default);

    /// <summary>The problem reports sent.</summary>
    IReadOnlyList<SentProblem> ProblemsSent();

    /// <summary>The connected GPUs, for the card switch.
    /// Empty is a machine with no GPU to switch between.</summary>
    IReadOnlyList<GpuChoice> GpuChoices => Array.Empty<GpuChoice>();

    /// <summary>True when an Intel GPU is among the connected ones.</summary>
    bool HasIntelGpu => false;

    /// <summary>The recorded sessions of a game.</summary>
    IReadOnlyList<FrameSession> FrameHistory(string gameId) => Array.Empty<FrameSession>();

    /// <summary>A game's Steam cache note — null when there is no such shader cache.</summary>
    string SteamCacheNote(string gameId) => null;

    /// <summary>
    /// A game with no Windows cache counts as zero, so the sum is 0 when no games are found.
    /// </summary>
    long WindowsCacheBytes => Games.Sum(g => g.WindowsCache ?? 0);

    /// <summary>Starts the queue at the user's request.</summary>
    void StartQueueByUser() => StartQueue();

    /// <summary>
    /// Null when the game has no shared cache to note.
    /// </summary>
    string SharedCacheNote(string gameId) => null;

    /// <summary>Removes the recorders this app put into games.</summary>
    RecorderRemovals RemoveRecordersFromAllGames(CancellationToken ct = default) =>
        new(Array.Empty<RecorderRemoval>(), Array.Empty<string>());

    /// <summary>
    /// Null when the game needs no Flatpak grant; otherwise names the launcher to grant.
    /// </summary>
    string FlatpakGrantLauncher(string gameId) => null;

    /// <summary>
    /// Whether a grant would write to the launcher's Flatpak settings.
    /// </summary>
    bool FlatpakGrantWrites(string gameId) => false;

    /// <summary>
    /// Implementations that cannot grant return "not available" instead of null.
    /// </summary>
    string GrantFlatpak(string gameId) => "not available";

    /// <summary>Keeps a folder out of the scan.</summary>
    public void LeaveOutFolder(string folder)
    {
        // Settings is replaced with a changed copy, never edited in place, so setting it is what
        // makes the change take hold; a null list starts as empty.
        Settings = Settings with
        {
            LeftOutFolders = [.. Settings.LeftOutFolders ?? Array.Empty<string>(), folder]
        };
    }

    /// <summary>Lets a kept-out folder be scanned again next time — the mirror
    /// of <see cref="LeaveOutFolder"/>, for when the user decides the folder is a
    /// game after all.</summary>
    public void ScanFolderAgain(string folder)
    {
        // Matching ignores case, so the folder goes however its letters are cased, and every
        // duplicate goes with it.
        Settings = Settings with
        {
            LeftOutFolders = [.. (Settings.LeftOutFolders ?? Array.Empty<string>())
                .Where(f => !string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))]
        };
    }

    /// <summary>
    /// Does nothing unless an implementation gives it a body.
    /// </summary>
    public void DropKeptCache(string gameId)
    {
    }

    /// <summary>
    /// Does nothing unless an implementation gives it a body.
    /// </summary>
    public void PutBackKept(string gameId)
    {
    }

    /// <summary>Points a game at a different file than its store main file.</summary>
    void SetGameExe(string gameId, string exe) => throw new NotSupportedException();

    /// <summary>
    /// False unless an implementation reports that problem reports from Linux are refused.
    /// </summary>
    bool LinuxReportsRefused => false;
}
