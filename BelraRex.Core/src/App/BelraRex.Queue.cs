using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BelraRex.Core.Planning;
using BelraRex.Core.Vulkan;
using BelraRex.Core.Warming;

namespace BelraRex.Core.App;

// The queue: each game in it is read with its engine's reader, planned, laid out for the warmer,
// warmed by the warming child and, on Windows, handed to the game's own D3D12 cache; what the warm
// did goes into the game's record. Also the stale results a driver or game update leaves.
public sealed partial class BelraRex
{
    /// <summary>The note of a line that waits for the PC to be idle.</summary>
    public const string IdleNote = "starts when the PC is idle";

    /// <summary>The note of a line paused by the user; the window reads it as "Paused by you".</summary>
    public const string PausedNote = "paused by you";

    /// <summary>A game's D3D12 recording in its data folder, beside the Vulkan one (<see cref="VulkanPlan.RecordingFile"/>).</summary>
    public const string RecordingDb = "recording.db";

    /// <summary>How often a line that waits for idle looks whether the PC is idle.</summary>
    internal static TimeSpan IdleEvery { get; set; } = TimeSpan.FromSeconds(30);

    private readonly object line = new();
    private Warmer? warmer;
    private List<QueueItem> queue = [];

    /// <summary>How each queued game is to be compiled: at the largest size, ray tracing only.</summary>
    private readonly Dictionary<string, (bool Max, bool RtOnly)> asked = [];

    private Task? worker;
    private string? current;
    private IWarmRun? warm;
    private CancellationTokenSource? cut;
    private bool running, paused;

    /// <summary>The stage the running line was at when it was paused.</summary>
    private QueueStage before;
    private Timer? idle;

    /// <summary>Whether the PC is idle now; the test of a line that waits for idle.</summary>
    internal Func<bool> Idle { get; set; } = PcIdle;

    public IReadOnlyList<QueueItem> Queue { get { lock (line) return [.. queue]; } }

    public event Action<QueueItem>? QueueChanged;

    public bool QueueRunning { get { lock (line) return running; } }

    public bool Compiling { get { lock (line) return current is not null; } }

    public void Enqueue(string gameId) => Add(gameId, null, false);

    public void EnqueueWhenIdle(string gameId)
    {
        Add(gameId, IdleNote, false);
        lock (line) idle ??= new Timer(_ => IdleTick(), null, IdleEvery, IdleEvery);
    }

    public void EnqueueRightAway(string gameId) => Add(gameId, null, true);

    public void Compile(string gameId) => CompileNow(gameId, false, false);

    public void CompileMax(string gameId) => CompileNow(gameId, true, false);

    public void CompileRtOnly(string gameId) => CompileNow(gameId, false, true);

    private void CompileNow(string gameId, bool max, bool rtOnly)
    {
        lock (line) asked[gameId] = (max, rtOnly);
        EnqueueRightAway(gameId);
        StartQueue();
    }

    /// <summary>
    /// Puts a game in the line, waiting: a game already waiting or running stays where it is; one
    /// whose line ended is queued again. <paramref name="first"/> puts it before the other waiting ones.
    /// </summary>
    private void Add(string gameId, string? note, bool first)
    {
        QueueItem q;
        lock (line)
        {
            var at = queue.FindIndex(x => x.GameId == gameId && !x.PlanCheck);
            if (at >= 0 && queue[at].Stage != QueueStage.Waiting && Format.Running(queue[at])) return;
            if (at >= 0 && queue[at].Stage == QueueStage.Waiting && !first)
            {
                // A line that waited for idle and is now asked for plainly waits no more.
                if (note is null && queue[at].Note == IdleNote) queue[at] = queue[at] with { Note = null };
                q = queue[at];
            }
            else
            {
                if (at >= 0) queue.RemoveAt(at);
                q = new QueueItem(gameId, QueueStage.Waiting, null, null, note);
                var to = first ? queue.FindIndex(x => x.Stage == QueueStage.Waiting && !x.PlanCheck) : -1;
                if (to < 0) to = queue.FindLastIndex(x => x.Stage == QueueStage.Waiting && !x.PlanCheck) + 1;
                if (to <= 0) to = queue.Count(x => !x.PlanCheck && Format.Running(x));
                queue.Insert(Math.Min(to, queue.Count), q);
            }
        }
        QueueChanged?.Invoke(q);
    }

    public void MoveInQueue(string gameId, int index)
    {
        QueueItem q;
        lock (line)
        {
            var waiting = queue.Where(x => x.Stage == QueueStage.Waiting && !x.PlanCheck).ToList();
            if (waiting.FirstOrDefault(x => x.GameId == gameId) is not { } found) return;
            waiting.Remove(found);
            waiting.Insert(Math.Clamp(index, 0, waiting.Count), found);
            // The waiting lines take their new order in the places waiting lines had.
            var next = 0;
            queue = [.. queue.Select(x => x.Stage == QueueStage.Waiting && !x.PlanCheck ? waiting[next++] : x)];
            q = found;
        }
        QueueChanged?.Invoke(q);
    }

    public void Remove(string gameId)
    {
        QueueItem? q;
        lock (line)
        {
            q = queue.FirstOrDefault(x => x.GameId == gameId && !x.PlanCheck);
            if (q is null) return;
            queue.Remove(q);
            asked.Remove(gameId);
            // The game being compiled is stopped; its line is gone already.
            if (current == gameId)
            {
                cut?.Cancel();
                warm?.Stop();
            }
        }
        QueueChanged?.Invoke(q);
    }

    public void StartQueue()
    {
        lock (line)
        {
            running = true;
            if (worker is { IsCompleted: false }) return;
            worker = Task.Run(Work);
        }
    }

    public void PauseQueue()
    {
        QueueItem? q;
        lock (line)
        {
            if (!running || paused) return;
            paused = true;
            before = queue.FirstOrDefault(x => x.GameId == current && !x.PlanCheck)?.Stage ?? QueueStage.Warming;
            warm?.Pause();
            q = Set(current, QueueStage.Paused, setNote: true, note: PausedNote);
        }
        if (q is not null) QueueChanged?.Invoke(q);
    }

    public void ResumeQueue()
    {
        QueueItem? q;
        lock (line)
        {
            if (!paused) return;
            paused = false;
            warm?.Resume();
            q = Set(current, before, setNote: true);
        }
        if (q is not null) QueueChanged?.Invoke(q);
    }

    public void StopQueue()
    {
        lock (line)
        {
            running = false;
            if (paused) warm?.Resume();
            paused = false;
            cut?.Cancel();
            warm?.Stop();
        }
    }

    /// <summary>Works the line: the first waiting game that doesn't wait for idle, one after another, until none is left or the queue is stopped.</summary>
    private async Task Work()
    {
        while (true)
        {
            string id;
            (bool Max, bool RtOnly) ask;
            CancellationTokenSource mine;
            lock (line)
            {
                var next = running ? queue.FirstOrDefault(x => x is { Stage: QueueStage.Waiting, PlanCheck: false } && !WaitsOnItsOwn(x)) : null;
                if (next is null)
                {
                    running = false;
                    return;
                }
                id = next.GameId;
                current = id;
                ask = asked.Remove(id, out var a) ? a : default;
                cut = mine = new CancellationTokenSource();
            }
            try { await Run(id, ask, mine.Token); }
            finally
            {
                lock (line)
                {
                    current = null;
                    warm = null;
                    paused = false;
                    mine.Dispose();
                    cut = null;
                }
            }
        }
    }

    /// <summary>Compiles one game through every stage; its line ends Done, Failed or Stopped.</summary>
    private async Task Run(string id, (bool Max, bool RtOnly) ask, CancellationToken ct)
    {
        var started = DateTimeOffset.Now;
        Show(id, QueueStage.Indexing, started: started);
        try
        {
            var s = Find(id) ?? throw new InvalidDataException("the game wasn't found: scan again");
            var g = s.Game;
            if (s.Engine is not { } engine) throw new InvalidDataException(s.StatusReason ?? "BelraRex doesn't read this game's engine");
            if (engine.Unsupported is { } no) throw new InvalidDataException(no);
            var r = Store.LoadGame(id) ?? new GameRecord();
            var dir = Store.GameDir(id);
            var work = Path.Combine(dir, "work");
            var vulkan = VulkanPlan.IsVulkan(engine);
            var maximum = ask.Max || (r.Maximum ?? Settings.MaximumPlans);
            var rayTracing = ask.RtOnly || (r.RayTracing ?? Settings.CompileRayTracing);
            var said = new Said(this);

            // Reading: the game's shaders with its engine's reader, or the Vulkan layer's inboxes into the recording.
            ShaderIndex? index = null;
            var db = Path.Combine(dir, vulkan ? VulkanPlan.RecordingFile : RecordingDb);
            if (vulkan)
                foreach (var inbox in r.VulkanInboxes) VulkanPlan.Import(inbox, db, said);
            else
                index = await Task.Run(() => readers.Index(g, engine, said,
                    new Count(p => Show(id, QueueStage.Indexing, new WarmProgress(p.Item1, p.Item2))), ct), ct);
            var recording = new Recording(db)
            {
                VulkanSources = null!,
                CommunityStateObjects = new HashSet<string>(),
                Lazy = () => PsoDb.Read(db),
            };
            await Held(ct);

            // Planning.
            Show(id, QueueStage.Planning);
            var check = vulkan ? VulkanPlan.Check(recording) : Planner.Default.Check(g, engine, recording, Vendor.Caps);
            if (check.Readiness != Readiness.Ready)
            {
                Change(id, x => x.CompileFailedWhy = null);
                Ended(id, QueueStage.Failed, error: check.Reason);
                return;
            }
            var plans = Path.Combine(dir, "plan");
            var plan = await Task.Run(() => vulkan
                ? VulkanPlan.Build(g, recording, Vendor.Caps, plans, rayTracing)
                : Planner.Default.Build(g, engine, index!, recording, Vendor.Caps, plans, said, ct, maximum, rayTracing), ct);
            await Held(ct);

            // Preparing: the work folder the warming child reads.
            Show(id, QueueStage.Materializing);
            await Task.Run(() =>
            {
                if (Directory.Exists(work)) Directory.Delete(work, true);
                if (vulkan) VulkanPlan.Materialize(plan, recording, work);
                else Planner.Default.Materialize(plan, g, engine, readers.For(engine)!, recording, work, ct);
                if (ask.RtOnly) KeepRayTracing(work, vulkan);
            }, ct);
            await Held(ct);

            // Warming, from where a stopped warm of the same plan left off.
            var planHash = PsoDb.Hex(SHA1.HashData(await File.ReadAllBytesAsync(plan.FilePath, ct)));
            var from = r.ResumeWork == planHash ? r.ResumeAt : 0;
            Show(id, QueueStage.Warming);
            lock (line)
            {
                ct.ThrowIfCancellationRequested();
                warm = (warmer ??= new Warmer(Say)).Start(g, work, new WarmOptions(from, vulkan), new Count<WarmProgress>(p => Show(id, null, p)));
                if (paused)
                {
                    warm.Pause();
                    Set(id, QueueStage.Paused, setNote: true, note: PausedNote);
                }
            }
            var result = await warm.Completion;

            if (result.Outcome == WarmOutcome.Stopped)
            {
                Change(id, x => (x.ResumeAt, x.ResumeWork) = result.Resumable ? (result.Done, planHash) : (0L, (string?)null));
                Ended(id, QueueStage.Stopped, new WarmProgress(result.Done, result.Total, result.Failed, result.Skipped));
                return;
            }
            WarmEnded(id, result);
            if (result.Outcome == WarmOutcome.Failed)
            {
                Change(id, x =>
                {
                    (x.ResumeAt, x.ResumeWork) = (result.Done, planHash);
                    (x.CompileFailedWhy, x.CompileFailedBuild) = (result.Error, g.Version);
                });
                Ended(id, QueueStage.Failed, error: result.Error);
                return;
            }

            // Handing: on Windows the compiled D3D12 cache goes into the game's own.
            if (OperatingSystem.IsWindows() && !vulkan) Merge(id, g, work, r);
            KeepAside(id);

            Change(id, x =>
            {
                x.IndexContentHash = index?.ContentHash ?? x.IndexContentHash;
                x.ShaderCount = index?.Shaders.Count ?? x.ShaderCount;
                (x.Plan, x.PlanBuiltAt, x.PlanItems, x.PlanRayTracing, x.PlanEngine, x.PlanApi) =
                    (plan, started, planHash, rayTracing, engine.Family, engine.GraphicsApi);
                (x.WarmedAt, x.WarmedDriverVersion, x.WarmedDriverId, x.WarmedGameVersion) =
                    (DateTimeOffset.Now, Vendor.Gpu.DriverVersion, DriverId, g.Version);
                (x.WarmedIndexHash, x.WarmedPlanItems, x.WarmedPlanCount, x.WarmedRayTracing, x.WarmedCareful) =
                    (plan.IndexHash, planHash, result.Total, rayTracing, x.Careful);
                x.LastWarmTime = result.Elapsed;
                (x.LastWarmFailed, x.LastWarmSkipped, x.LastWarmDriverSkipped, x.LastWarmInvalid, x.LastWarmUnsupported, x.LastWarmTried) =
                    (result.Failed, result.Skipped, result.DriverSkipped, result.Invalid, result.Unsupported, result.Done);
                x.PsoPerSecond = result.Elapsed.TotalSeconds > 0 ? (result.Done - from) / result.Elapsed.TotalSeconds : x.PsoPerSecond;
                (x.ResumeAt, x.ResumeWork, x.CompileFailedWhy, x.CompileFailedBuild) = (0, null, null, null);
            });
            Say($"compiled {g.Name}: {result.Done:N0} of {result.Total:N0}, {result.Failed:N0} failed, in {result.Elapsed:g}");
            Ended(id, QueueStage.Done, new WarmProgress(result.Done, result.Total, result.Failed, result.Skipped),
                note: $"{result.Done:N0} pipelines compiled");
        }
        catch (OperationCanceledException)
        {
            Ended(id, QueueStage.Stopped);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Say($"compile of {id} failed: {e.GetType().Name}: {e.Message}");
            Change(id, x => x.CompileFailedWhy = e.Message);
            Ended(id, QueueStage.Failed, error: e.Message);
        }
    }

    /// <summary>Waits while the queue is paused between stages; a stop ends the wait.</summary>
    private async Task Held(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        while (true)
        {
            lock (line) if (!paused) return;
            await Task.Delay(50, ct);
        }
    }

    /// <summary>Leaves only what needs ray tracing in a work folder: the Vulkan pipelines of ray tracing and ray query, the D3D12 state objects and collections.</summary>
    private static void KeepRayTracing(string work, bool vulkan)
    {
        if (vulkan)
        {
            VulkanPlan.KeepRayTracing(Path.Combine(work, VulkanPlan.WorkFile));
            return;
        }
        var gen = Path.Combine(work, D3D12Planner.GeneratedFile);
        var kept = PsoDb.Read(gen).Where(r => !Planner.IsItem(r.Tag) || Planner.LeftOutWithoutRt(r)).ToList();
        using var f = new BufferedStream(File.Create(gen), 1 << 20);
        foreach (var r in kept) PsoDb.Write(f, r.Tag, r.Payload);
    }

    /// <summary>
    /// Hands the compiled D3D12 cache of the warm to the game's own folder under the driver's
    /// D3DSCache, and keeps the keys to check the next play against.
    /// </summary>
    private void Merge(string id, Game g, string work, GameRecord r)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        var from = Path.Combine(work, "stage");
        if (!Directory.Exists(from) || D3DSCache.GameFolder(root, g) is not { } game)
        {
            Say($"{g.Name}: no D3D12 cache of the game to hand the compile to yet");
            return;
        }
        var (to, exe) = game;
        var total = D3DSCache.MergeWork(from, to, r.D3DSCacheChecked);
        var done = 0L;
        Show(id, QueueStage.Merging, new WarmProgress(0, total));
        var checkedDbs = r.D3DSCacheChecked ?? [];
        var refused = new List<string>();
        var ok = D3DSCache.MergeInto(from, to, exe, refused: refused.Add, checkedDbs: checkedDbs,
            progress: b => Show(id, QueueStage.Merging, new WarmProgress(done += b, total)),
            stamped: stamp => Change(id, x => (x.D3DSCacheStamp, x.D3DSCacheStampAt, x.D3DSCacheStampFolder) = (stamp, DateTimeOffset.Now, to)));
        foreach (var why in refused) Say($"{g.Name}: the compile wasn't handed to the game's cache: {why}");
        var keys = D3DSCache.FoldKeysOf(to, DateTimeOffset.Now);
        Change(id, x =>
        {
            (x.D3DSCacheFolder, x.D3DSCacheExe, x.D3DSCacheChecked) = (to, exe, new(checkedDbs));
            x.WarmedD3DSCache = ok;
            x.WarmedD3DSCacheAt = DateTimeOffset.Now;
            if (keys is not null) x.D3DSCacheFoldKeys = keys;
        });
    }

    /// <summary>Sets a line's stage, progress and note; null keeps each as it is. Call under the line's lock.</summary>
    private QueueItem? Set(string? id, QueueStage? stage = null, WarmProgress? progress = null, string? error = null,
        bool setNote = false, string? note = null, DateTimeOffset? started = null)
    {
        var at = queue.FindIndex(x => x.GameId == id && !x.PlanCheck);
        if (at < 0) return null;
        var q = queue[at];
        q = q with
        {
            Stage = stage ?? q.Stage,
            Progress = progress ?? q.Progress,
            Error = error ?? q.Error,
            Note = setNote ? note : q.Note,
            StartedAt = started ?? q.StartedAt,
        };
        return queue[at] = q;
    }

    /// <summary>Shows a running line's stage (null keeps it) and progress, none yet at a new stage; a paused line stays paused.</summary>
    private void Show(string id, QueueStage? stage, WarmProgress? progress = null, DateTimeOffset? started = null)
    {
        QueueItem? q;
        lock (line)
        {
            if (stage is not null) progress ??= new WarmProgress(0, 0);
            if (paused && stage is not null)
            {
                before = stage.Value;
                stage = QueueStage.Paused;
            }
            q = Set(id, stage, progress, setNote: stage is not null && !paused, started: started);
        }
        if (q is not null) QueueChanged?.Invoke(q);
    }

    /// <summary>Ends a line: done, failed or stopped.</summary>
    private void Ended(string id, QueueStage stage, WarmProgress? progress = null, string? error = null, string? note = null)
    {
        QueueItem? q;
        lock (line) q = Set(id, stage, progress, error, true, note);
        if (q is not null) QueueChanged?.Invoke(q);
    }

    private sealed class Count(Action<(int, int)> report) : IProgress<(int, int)>
    {
        public void Report((int, int) value) => report(value);
    }

    private sealed class Count<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    // ── waiting for idle, and plan checks ──

    /// <summary>When the PC is idle, the lines that waited for it go: their compiles start, their plan checks run.</summary>
    private void IdleTick()
    {
        bool any;
        lock (line) any = queue.Any(WaitsOnItsOwn);
        if (!any || !Idle()) return;
        var checks = false;
        List<QueueItem> went = [];
        lock (line)
            for (var i = 0; i < queue.Count; i++)
                if (WaitsOnItsOwn(queue[i]))
                {
                    checks |= queue[i].PlanCheck;
                    went.Add(queue[i] = queue[i] with { Note = null });
                }
        foreach (var q in went) QueueChanged?.Invoke(q);
        if (checks) _ = Task.Run(RunChecks);
        if (went.Any(q => !q.PlanCheck)) StartQueue();
    }

    /// <summary>Whether the PC is idle: on Windows no input for five minutes, elsewhere a load under a quarter of the processors.</summary>
    private static bool PcIdle()
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
            return GetLastInputInfo(ref info) && Environment.TickCount - (int)info.Time > 5 * 60 * 1000;
        }
        try
        {
            return double.TryParse(File.ReadAllText("/proc/loadavg").Split(' ')[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var load) && load < Environment.ProcessorCount / 4.0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInput info);

    public void CheckPlansNow()
    {
        List<QueueItem> added = [];
        lock (line)
        {
            // Lines waiting for idle run now; every game with an engine gets one.
            queue = [.. queue.Select(q => q.PlanCheck && q.Note == IdleNote ? q with { Note = null } : q)];
            foreach (var s in Games.Where(s => s.Engine is not null && !queue.Any(q => q.PlanCheck && q.GameId == s.Game.Id)))
            {
                var q = new QueueItem(s.Game.Id, QueueStage.Waiting, null, null, PlanCheck: true);
                queue.Add(q);
                added.Add(q);
            }
        }
        foreach (var q in added) QueueChanged?.Invoke(q);
        _ = Task.Run(RunChecks);
    }

    /// <summary>Runs the waiting plan checks: whether each game's recording can be planned now. A check reads, so it runs beside a compile.</summary>
    private void RunChecks()
    {
        while (true)
        {
            QueueItem? q;
            lock (line)
            {
                var at = queue.FindIndex(x => x is { PlanCheck: true, Stage: QueueStage.Waiting } && x.Note != IdleNote);
                if (at < 0) return;
                q = queue[at] = queue[at] with { Stage = QueueStage.Planning, StartedAt = DateTimeOffset.Now };
            }
            QueueChanged?.Invoke(q);
            string? reason = null, error = null;
            try
            {
                if (Find(q.GameId) is not { Engine: { } engine } s) error = "the game wasn't found: scan again";
                else
                {
                    var dir = Store.GameDir(q.GameId);
                    var vulkan = VulkanPlan.IsVulkan(engine);
                    var db = Path.Combine(dir, vulkan ? VulkanPlan.RecordingFile : RecordingDb);
                    var recording = new Recording(db) { VulkanSources = null!, CommunityStateObjects = new HashSet<string>(), Lazy = () => PsoDb.Read(db) };
                    reason = (vulkan ? VulkanPlan.Check(recording) : Planner.Default.Check(s.Game, engine, recording, Vendor.Caps)).Reason;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { error = e.Message; }
            lock (line)
            {
                var at = queue.FindIndex(x => x.PlanCheck && x.GameId == q.GameId);
                if (at < 0) continue;
                q = queue[at] = queue[at] with { Stage = error is null ? QueueStage.Done : QueueStage.Failed, Note = reason, Error = error };
            }
            QueueChanged?.Invoke(q);
        }
    }

    // ── stale results ──

    private string DismissedFile => Path.Combine(Store.Dir, "stale-dismissed.txt");

    /// <summary>Whether a warmed game's driver changed since it was compiled.</summary>
    private bool DriverStale(GameState s) => s.WarmedAt is not null && s.WarmedDriverVersion != Vendor.Gpu.DriverVersion;

    public IReadOnlyList<GameState> StaleGames() => [.. Games.Where(s => DriverStale(s)
        || s.WarmedAt is not null && Store.LoadGame(s.Game.Id)?.WarmedGameVersion != s.Game.Version)];

    public IReadOnlyList<GameState> DriverStaleGames() => [.. Games.Where(DriverStale)];

    /// <summary>The driver and the stale games as one line, so a dismissal holds until either changes.</summary>
    private string StaleKey(IEnumerable<GameState> stale) => $"{DriverId}|{string.Join('|', stale.Select(s => s.Game.Id).Order(StringComparer.Ordinal))}";

    public void DismissStale() => AppStore.WriteAtomic(DismissedFile, System.Text.Encoding.UTF8.GetBytes(StaleKey(StaleGames())), true);

    public bool ShouldNotifyStale()
    {
        if (Settings.OnDriverUpdate != DriverUpdateMode.Ask) return false;
        // A game already queued again needs no notice.
        var queued = Queue.Where(q => !q.PlanCheck && (q.Stage == QueueStage.Waiting || Format.Running(q))).Select(q => q.GameId).ToHashSet();
        var stale = StaleGames().Where(s => !queued.Contains(s.Game.Id)).ToList();
        if (stale.Count == 0) return false;
        try { return !File.Exists(DismissedFile) || File.ReadAllText(DismissedFile) != StaleKey(StaleGames()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    public void ApplyDriverUpdateMode()
    {
        if (Settings.OnDriverUpdate != DriverUpdateMode.WhenIdle) return;
        var stale = DriverStaleGames();
        foreach (var s in stale)
            if (Settings.DriverRightAway) Enqueue(s.Game.Id);
            else EnqueueWhenIdle(s.Game.Id);
        if (Settings.DriverRightAway && stale.Count > 0) StartQueue();
    }

    // ── what the window and the notifications say ──

    /// <summary>A compile that ended while the window was away.</summary>
    public static string CompiledNotice(string game) => $"{game} is compiled: its shaders are ready for the next start";

    /// <summary>A game started while its compile was being handed to its cache.</summary>
    public static string StartedNotice(string game) => $"{game} started before its compile was handed over; the rest goes in after it closes";

    /// <summary>Whether a compile's count has stopped going up: it is warming and has no rate now.</summary>
    public static bool Stalled(QueueItem q) =>
        q is { Stage: QueueStage.Warming, Progress: { Done: > 0, Total: > 0, PerSecond: <= 0 } p } && p.Done < p.Total;

    /// <summary>The note of a compile held back by the memory limit; null when it isn't.</summary>
    public static string? MemoryLimitNote(WarmProgress w) =>
        w.Note is { } n && n.Contains("memory", StringComparison.OrdinalIgnoreCase) ? n : null;

    /// <summary>Whether a line waits for something of its own (the PC being idle), not for its turn.</summary>
    public static bool WaitsOnItsOwn(QueueItem q) => q.Note == IdleNote;

    /// <summary>The threads a compile uses: the setting, at least one and no more than the processors.</summary>
    public static int UsedThreads(int threads) => Math.Clamp(threads, 1, Environment.ProcessorCount);

    /// <summary>Whether the driver's cache limit can be raised: it has one, and no per-game cap stands above it.</summary>
    public static bool CanRaiseCacheLimit(VendorCaps caps, CacheLimit? limit) => limit?.Bytes is not null && caps.PerGameCacheCap is null;

    /// <summary>Whether the game's recorder is the Direct3D 9 one.</summary>
    public static bool Records9(EngineInfo? engine) => engine?.GraphicsApi.StartsWith("D3D9", StringComparison.Ordinal) == true;

    /// <summary>Where a recorder file goes: beside the game's program.</summary>
    public static string RecorderFile(GameState s, string dll) =>
        Path.Combine(Path.GetDirectoryName(s.Game.ExePath) ?? s.Game.InstallDir, dll);

    /// <summary>What a large queue adds to the driver's cache, when it is a lot (over 16 GB); null otherwise.</summary>
    public static string? LargeCompileWarning(List<(long Left, long Cached)> sizes, GpuVendor gpu, string? game = null)
    {
        var adds = sizes.Sum(s => Math.Max(0, s.Left - s.Cached));
        return adds > 16L << 30
            ? $"{(game is null ? "The queue" : game)} adds about {Format.Bytes(adds)} to the {gpu} driver's shader cache; check the disk has room"
            : null;
    }

    /// <summary>Whether the queue outgrows the driver's cache limit, so older shaders would be pushed out; null when it fits.</summary>
    public static string? QueueCacheWarning(List<(long Left, long Cached)> sizes, long onDisk, long planned, long? limit, GpuVendor gpu,
        bool perGameCap, string? game = null)
    {
        var adds = Math.Max(sizes.Sum(s => Math.Max(0, s.Left - s.Cached)), planned);
        if (limit is not { } cap || onDisk + adds <= cap) return LargeCompileWarning(sizes, gpu, game);
        return perGameCap
            ? $"{(game is null ? "A game in the queue" : game)} needs more than the {gpu} driver keeps for one game ({Format.Bytes(cap)}); part of it won't stay"
            : $"The queue needs about {Format.Bytes(adds)}, and the {gpu} driver's cache has {Format.Bytes(Math.Max(0, cap - onDisk))} left of {Format.Bytes(cap)}: older shaders will be pushed out. Raise the limit first";
    }
}
