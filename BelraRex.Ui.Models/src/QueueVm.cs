using System.Collections.ObjectModel;
using BelraRex.Core;
using BelraRex.Core.Vendors;
using static BelraRex.Ui.Models.Host;

namespace BelraRex.Ui.Models;

using App = BelraRex.Core.App;

public sealed record QueueRow(string Id, int Number, string Name, string Exe, string Note, string Time, string Cache, QueueStage Stage, bool First = false, bool Last = false) {
    /// <summary>
    /// A number of zero or less marks a row without a queue position, so only the name and note are
    /// shown.
    /// </summary>
    public override string ToString() => Number > 0 ? $"{Number}. {Name}, {Note}, {Time}, {Cache}" : $"{Name}, {Note}";

    public object? Icon { get; } = Host.Icons.Get(Exe);
    public bool NoIcon => Icon == null;
    public uint Tile => GameRow.TileOf(Name);
    /// <summary>
    /// An empty name gives empty initials, so InitialsOf never sees it.
    /// </summary>
    public string Initials => Name.Length > 0 ? GameRow.InitialsOf(Name) : "";
    public bool CanUp => !First;
    public bool CanDown => !Last;
    public string TopLabel => "Move " + Name + " to the top";
    public string BottomLabel => "Move " + Name + " to the bottom";
    public string UpLabel => "Move " + Name + " up";
    public string DownLabel => "Move " + Name + " down";
    public string RemoveLabel => "Remove " + Name + " from the queue";
}

public sealed class QueueVm : Bindable {
    static Settings S { get => Host.Core.Settings; set => Host.Core.Settings = value; }

    public ObservableCollection<QueueRow> Waiting { get; } = new();
    public ObservableCollection<QueueRow> Finished { get; } = new();
    public ObservableCollection<QueueRow> Folds { get; } = new();
    public bool HasFolds => Folds.Count > 0;
    public bool Dragging { get; set; }
    /// <summary>
    /// A blank placeholder keeps bindings non-null while no game is running; HasCurrent tells the
    /// real state.
    /// </summary>
    public QueueRow Current { get; private set; } = new("", 1, "", "", "", "", "", QueueStage.Waiting);
    public bool HasCurrent => cur != null;
    public bool Idle => cur == null && !Host.Core.QueueRunning;
    public bool CanStop => cur != null || Host.Core.QueueRunning;
    public bool Empty => cur == null && Waiting.Count == 0 && Folds.Count == 0;
    public bool HasFinished => Finished.Count > 0;
    public bool CanClear => Waiting.Count > 0 || Finished.Count > 0;
    public bool CanStart => !Host.Core.QueueRunning && Waiting.Count > 0;
    public bool CanRaiseLimit => App.BelraRex.CanRaiseCacheLimit(Host.Core.Vendor.Caps, driver?.Item2);
    public bool CanCheckNow => !Host.Core.Compiling && Host.Core.Queue.Any(q => q != null && q.PlanCheck && q.Note == "starts when the PC is idle");

    public string Summary { get; private set; } = "";
    public string? PlanChecks { get; private set; }
    public bool HasPlanChecks => PlanChecks != null;
    public string CacheWarnText { get; private set; } = "";
    public string RuntimeWarnText { get; private set; } = "";
    public bool CacheWarn { get; private set; }
    public bool RuntimeWarn => RuntimeWarnText.Length > 0;
    // read in the background
    readonly BackgroundRead<(CacheUsage Usage, CacheLimit? Limit, long? Dxc)> cache;
    (CacheUsage, CacheLimit?, long?)? driver;
    List<(string Name, long Growth)> growth = new();
    List<(long Left, long Cached)> sizes = new();

    public QueueVm() {
        cache = new("Queue cache", () => (Host.Core.Vendor.GetCacheUsage(), Host.Core.Vendor.GetCacheLimit(),
            (Host.Core.Vendor as AmdBackend)?.AppCache.DxcBytes()), c => { driver = c; ShowCache(); Changed(); });
    }
    /// <summary>
    /// The slider gives a double; it is cut to an int, and the setting is only written when the
    /// used thread count would differ.
    /// </summary>
    public double Threads { get => Used; set { if ((int)value != Used) { S = S with { Threads = (int)value }; Changed(); } } }
    static int Used => App.BelraRex.UsedThreads(S.Threads);
    public string ThreadsText => $"{Used} of {Environment.ProcessorCount}";
    public double MaxThreads => Environment.ProcessorCount;
    /// <summary>
    /// Negative values are ignored, so an empty selection cannot write a priority.
    /// </summary>
    public int Priority { get => (int)S.Priority; set { if (value >= 0 && value != (int)S.Priority) { S = S with { Priority = (WarmPriority)value }; Changed(); } } }
    public string CpuSummary => $"CPU use: {Used} of {Environment.ProcessorCount} threads, {(S.Priority == WarmPriority.BelowNormal ? "below-normal" : "idle")} priority";

    QueueItem? cur;
    long planned;

    void ShowCache() {
        // Until the first background read arrives there is nothing to warn about, and the old text
        // is kept.
        if (driver == null) return;
        var (usage, limit, dxc) = driver.Value;
        var gpu = Host.Core.Vendor.OwnDriver();
        // A DXC byte count exists only on the AMD backend; there the large compile warning wins
        // and the app cache warning, with a 16 GiB bound, is only the fallback.
        var text = dxc is long compiled
            ? App.BelraRex.LargeCompileWarning(sizes, gpu, null) ?? AmdAppCache.QueueWarning(compiled, growth, 16L * 1024 * 1024 * 1024)
            : App.BelraRex.QueueCacheWarning(sizes, usage.BytesOnDisk, planned, limit?.Bytes, gpu,
                Host.Core.Vendor.Caps.PerGameCacheCap != null, null);
        CacheWarnText = text ?? "";
        CacheWarn = CacheWarnText.Length > 0;
    }
    public string CurrentDetail {
        get {
            if (cur == null) return "";
            var line = Fmt.Stage(cur);
            var progress = Fmt.ProgressText(cur);
            if (progress != null) line += $" · {progress}";
            if (Fmt.Started(cur) is string started) line += $" · {started}";
            return line;
        }
    }
    public bool Indeterminate => Fmt.Indeterminate(cur);
    public double Percent => Fmt.Percent(cur);
    public string PauseText => cur?.Stage == QueueStage.Paused ? "Resume" : "Pause";

    static void Sync(ObservableCollection<QueueRow> target, IEnumerable<QueueRow> rows) {
        var list = rows.ToList();
        // Rows are records, so equality is by value; an unchanged list leaves the collection alone
        // and raises no change events.
        if (list.SequenceEqual(target)) return;
        target.Clear();
        foreach (var r in list) target.Add(r);
    }

    static string NoteOf(QueueItem q, GameState? g) => q.Stage switch {
        QueueStage.Folding => Fmt.FoldLine(q.GameId)
            ?? (g != null ? App.BelraRex.LaunchLine(g) ?? (App.BelraRex.NotReached(g.StatusReason) ? App.Format.Sentence(g.StatusReason) : null) : null)
            ?? (q.Progress is { } fp ? $"Stopped at {fp.Done:N0} of {fp.Total:N0}: add it again to continue" + (q.Note is { } fn ? " · " + fn : "") : "Stopped"),
        QueueStage.Failed => "Failed: " + q.Error,
        QueueStage.Done => q.Note is { } d ? "Done · " + d : "Done",
        _ => q.Note ?? (g?.Plan is { } e
            ? $"{e.Recorded + e.Generated + e.MiddlewareItems:N0} pipelines{(e.D3D11Shaders > 0 ? $" + {e.D3D11Shaders:N0} DirectX 11 shaders" : "")}"
            : "plan is built first"),
    };

    public void PauseOrResume() => Fmt.PauseOrResume(cur);

    // dropping the moved games back where the others left them: the target's offset is the number of rows still standing
    // before the gap, not its index
    /// <summary>The queue with the games moved dropped back into their gap, the others in their own order.</summary>
    public static List<string> Dropped(IReadOnlyList<string> order, IReadOnlySet<string> moved, int gap) {
        var kept = order.Where(id => !moved.Contains(id)).ToList();
        // The insert point counts only the unmoved ids before the gap, since the moved ones are
        // taken out first. Example: order A,B,C,D, moved {B}, gap 3: kept is A,C,D, two of A,B,C
        // stay, so B goes in at 2, giving A,C,B,D.
        kept.InsertRange(order.Take(gap).Count(id => !moved.Contains(id)), order.Where(moved.Contains));
        return kept;
    }
}

public sealed class QuitFlow {
    /// <summary>Set once the window is being closed for good.</summary>
    public bool Quitting { get; private set; }
    TaskCompletionSource? now;
    /// <summary>"Quit" while nothing is being stopped; once a stop is awaited, it becomes the way out of that wait.</summary>
    public string Label => now == null ? "Quit" : "Quit now (loses unsaved cache)";

    /// <summary>Whether this close starts the quit: true only the first time; while a stop is awaited, a further close cuts
    /// the wait short.</summary>
    public bool Begin() {
        // A second close while a stop is awaited ends that wait at once, and never starts another
        // quit.
        if (now is { } n) { n.TrySetResult(); return false; }
        if (Quitting) return false;
        return Quitting = true;
    }
    /// <summary>The stop a close starts: waiting games are removed, the queue is stopped, and the wait ends once compiling
    /// has finished or a second close cuts it short.</summary>
    public async Task StopAsync(IBelraRex core, Action stopping) {
        // With nothing compiling there is nothing to wait for, so no wait is set up and the label
        // stays "Quit".
        if (!core.Compiling) return;
        // Continuations run asynchronously so that completing this from a close handler does not
        // resume StopAsync inline on that caller.
        now = new(TaskCreationOptions.RunContinuationsAsynchronously);
        stopping();
        StopAll(core);
        // Ends when compiling stops, checked every 250 ms, or when a further close completes the
        // wait, whichever comes first.
        await Task.WhenAny(Task.Run(async () => { while (core.Compiling) await Task.Delay(250); }), now.Task);
    }
    /// <summary>The item actually compiling, or null.</summary>
    public static QueueItem? Running(IBelraRex core) => core.Queue.FirstOrDefault(App.Format.Running);
    public static void StopAll(IBelraRex core) {
        // waiting games hold nothing, so they clear now, without waiting on the running one to wind down
        foreach (var q in core.Queue.Where(q => q.Stage == QueueStage.Waiting).ToList()) core.Remove(q.GameId);
        // Waiting games are removed before the stop so none of them is picked up as the running
        // one winds down.
        core.StopQueue();
    }
    /// <summary>Best-effort wait for the warming to stop, polling the core.</summary>
    public static void WaitStopped(IBelraRex core, TimeSpan max) {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (core.Compiling && watch.Elapsed < max) Thread.Sleep(100);
    }
}
