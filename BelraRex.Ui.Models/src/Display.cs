using System.Diagnostics;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Games;
using BelraRex.Core.Vendors;

namespace BelraRex.Ui.Models;

// The core class, over the root namespace of the same name.
using BelraRex = global::BelraRex.Core.App.BelraRex;

/// <summary>A console-style label/value row.</summary>
public sealed record DetailRow(string Label, string Value, string? Note = null)
{
    public bool HasNote => Note != null;
}

/// <summary>The stale-driver card's once-per-set rule: it shows for the current set of
/// stale games and again only after a driver update, not on every queue change.</summary>
public sealed class DriverNotice(Action<IReadOnlyList<GameState>> show)
{
    string? told;

    public bool Show(IBelraRex core)
    {
        if (!Host.Platform.DriverUpdateModes) return false;
        if (!core.ShouldNotifyStale()) return false;
        var stale = core.DriverStaleGames();
        // A game only updated, with the driver it was compiled for, is no driver's news.
        if (stale.Count == 0) return false;
        // The key pairs the driver id with the sorted game ids, so the same stale set in any order
        // reads as already told, while a driver change or a new stale game makes a new key and
        // shows the card again.
        var set = $"{(core as BelraRex)?.DriverId}|{string.Join('|', stale.Select(g => g.Game.Id).Order())}";
        // The card shows only for a key not yet told; the method still returns true for a set
        // already shown, so the caller keeps the notice in place.
        if (set != told) show(stale);
        // The key is recorded even when nothing was shown, so the next call compares against the
        // latest set.
        told = set;
        return true;
    }
}

/// <summary>The formatting every detail panel and list shares, kept in one place so the same fact
/// reads the same way everywhere. The plain <see cref="Stores"/> names are also what the game
/// list's source filter offers, in order.</summary>
public static class Fmt
{
    /// <summary>Where Add-game shows what you designated: kept apart from the stores it usually
    /// duplicates, so it reads as yours rather than a store's.</summary>
    public const string AddedByYou = "Added by you";

    /// <summary>How a Steam shortcut's store reads in visible text; <see cref="FoundIn"/> counts it as Steam.</summary>
    public const string SteamShortcut = "Steam (non-Steam game)";

    public const string CompilingTip = "Compiling: play when it finishes";

    public static (bool Any, bool Disabled, string Label, string? Because) RestartToUpdate(string? ready, string? problem, bool installsAutomatically, bool restarting)
    {
        var any = ready != null || restarting;
        // The second value is whether the button is disabled, so it is true while the restart
        // is under way.
        var disabled = restarting;
        string label = restarting ? "Finishing the compile…" : "Restart to update";
        // A given problem replaces the whole explanation, so the ready version isn't named when
        // something blocks the restart.
        var because = problem ?? "BelraRex " + ready + " is ready. Restarting stops a running compile safely (the driver saves its cache first) and continues it afterwards." + (installsAutomatically ? " Otherwise it installs the next time BelraRex starts or quits." : "");
        return (any, disabled, label, because);
    }

    /// <summary>
    /// Finished, failed and stopped items are done; every other stage, paused included, still
    /// counts as active.
    /// </summary>
    public static bool Active(QueueItem q) => q.Stage is not QueueStage.Finished and not QueueStage.Failed and not QueueStage.Stopped;

    /// <summary>One Pause-Compiling button on every list: it pauses while the driver is
    /// running and resumes when it stands paused, so someone looking at one row still sees the one verb.</summary>
    public static void PauseOrResume(QueueItem? running)
    {
        if (Host.Core is not { } core) return;
        if (running is { Stage: QueueStage.Paused }) core.ResumeQueue();
        else core.PauseQueue();
    }

    /// <summary>A plan check is read-only, so it runs and finishes beside a compile: the running
    /// card skips it, and the runner (and waiting count) do too.</summary>
    public static (QueueItem? Running, List<QueueItem> Waiting) RunOrder(IEnumerable<QueueItem> all)
    {
        // Plan checks are dropped before picking the runner so a check that is running never takes
        // the running card.
        var list = all.Where(q => !q.PlanCheck).ToList();
        return (list.FirstOrDefault(Format.Running), list.Where(q => q.Stage == QueueStage.Pending).ToList());
    }

    /// <summary>What a queue item is doing, as a line of text rather than a stage name.</summary>
    public static string Stage(QueueItem q) => q.Stage switch
    {
        QueueStage.Reading => "Reading shaders",
        QueueStage.Planning => "Building plan",
        QueueStage.Preparing => "Preparing files",
        QueueStage.Handing => q.Note ?? "Handing the compile to the game's cache",
        QueueStage.Warming => q.Note != null ? $"Compiling: {q.Note}"
            : Tail(q) ? "Compiling the last pipelines" : "Compiling",
        QueueStage.Paused => q.Note is { } reason && reason.StartsWith("paused ", StringComparison.Ordinal) ? "P" + reason[1..]
            : q.Note != null ? $"Paused: {q.Note}" : "Paused",
        QueueStage.Saving => "Saving the driver's cache",
        QueueStage.Finishing => "Finishing up",
        _ => "Compiling",
    };

    /// <summary>The driver's own count beside its bar: how far through a pipeline count done, how
    /// many left, and how fast (a stalled compile shows no rate).</summary>
    public static string? ProgressText(QueueItem q)
    {
        // Saving and finishing have no count of their own, so their note is the whole progress
        // text.
        if (q.Stage is QueueStage.Saving or QueueStage.Finishing) return q.Note;
        // Planning and preparing carry their unit in the progress note; with no total yet only the
        // count so far reads, as "1,204 files".
        if (q is { Stage: QueueStage.Planning or QueueStage.Preparing, Progress: { Note: { } phase } p })
            return p.Total > 0 ? $"{Percent(q):0.0}% · {p.Done:N0} of {p.Total:N0} {phase}" : $"{p.Done:N0} {phase}";
        if (q.Progress is not { Total: > 0 } w) return null;
        // Handing counts bytes, so both sides read as sizes rather than a count.
        if (q.Stage == QueueStage.Handing) return $"{Percent(q):0.0}% · {Format.Bytes(w.Done)} of {Format.Bytes(w.Total)}";
        return $"{Percent(q):0.0}% · {w.Done:N0} of {w.Total:N0} {(q.Stage == QueueStage.Reading ? "packages" : "pipelines")}"
            + (w.PerSecond > 0 && !BelraRex.Stalled(q) ? $" · {w.PerSecond:N0}/s" : "")
            + (w.Failed > 0 ? $" · {w.Failed:N0} failed" : "")
            + (w.Skipped > 0 ? $" · {w.Skipped:N0} skipped" : "")
            + (BelraRex.MemoryLimitNote(w) is { } limited ? " · " + limited : "");
    }

    /// <summary>
    /// The tail starts when the pipelines left would take under two seconds at the current rate:
    /// 300 left at 200/s is 1.5 s, so the text reads "Compiling the last pipelines" and no time
    /// left is shown.
    /// </summary>
    static bool Tail(QueueItem q) => q is { Stage: QueueStage.Warming, Progress: { Total: > 0, PerSecond: > 0 } p }
        && (p.Total - p.Done) / p.PerSecond < 2;

    public static string? Started(QueueItem q) => q.StartedAt is { } t ? $"started {t.LocalDateTime:t}" : null;

    /// <summary>
    /// With no total the bar reads 0, never a division by zero; Indeterminate marks the same case
    /// so the bar can animate instead.
    /// </summary>
    public static double Percent(QueueItem? q) =>
        q?.Progress is { Total: > 0 } p ? 100.0 * p.Done / p.Total : 0;

    public static bool Indeterminate(QueueItem? q) => q is not null && (q.Progress is not { Total: > 0 });

    public static TimeSpan? Left(QueueItem q, GameState? g)
    {
        // A stalled compile or one in its last seconds shows no time left, since the rate would
        // mislead.
        if (BelraRex.Stalled(q) || Tail(q)) return null;
        // A count that has reached its total has nothing left to estimate.
        if (q.Stage is not (QueueStage.Planning or QueueStage.Preparing) && q.Progress is { Total: > 0 } reached && reached.Done >= reached.Total) return null;
        // Without a rate, the recorded duration stands in, except for the stages it doesn't cover.
        if (q.Progress is not { PerSecond: > 0 } p)
            return q.Stage is QueueStage.Handing or QueueStage.Saving or QueueStage.Finishing ? null : g?.EstimatedWarmTime ?? g?.LastWarmTime;
        // The whole-run rate wins over the current one when known: 6,000 left at 150/s is 40
        // seconds.
        return TimeSpan.FromSeconds((p.Total - p.Done) / (p.WholePerSecond > 0 ? p.WholePerSecond : p.PerSecond));
    }

    public static bool CompilingSoon(IEnumerable<QueueItem> queue, string gameId)
    {
        var list = queue.Where(q => !q.PlanCheck).ToList();
        // Soon means its compile is running, or it's next in a running queue and not waiting on its own game.
        if (!list.Any(q => q.GameId == gameId && Format.Running(q))) return Host.Core.QueueRunning && list.FirstOrDefault(q => q.Stage == QueueStage.Pending && !BelraRex.WaitsOnItsOwn(q))?.GameId == gameId;
        return true;
    }

    public static ManualSource? Added => Host.Core is BelraRex real ? real.Manual : Host.Design?.Manual;
    public static string? ScanProgress => Host.Core is BelraRex real ? real.ScanProgress : Host.Design?.ScanProgress;
    public static string? AfterUpdateLine => Host.Core is BelraRex real ? real.AfterUpdateLine : Host.Design?.AfterUpdateLine;

    /// <summary>The library fold's line for one game, and the line for the games being folded in.</summary>
    public static string? FoldLine(string gameId) => Host.Core is BelraRex real ? real.FoldLine(gameId) : Host.Design?.FoldLine(gameId);
    public static string? FoldingLine => Host.Core is BelraRex real ? real.FoldingLine : Host.Design?.FoldingLine;

    public static IReadOnlyList<string> FoldingGames => Host.Core is BelraRex real ? real.FoldingGames : Host.Design?.FoldingGames ?? [];
    public static void Rename(string gameId, string name)
    {
        if (Host.Core is BelraRex real) real.RenameManualGame(gameId, name);
        else Host.Design?.RenameManualGame(gameId, name);
    }

    /// <summary>Starts a game the way its store does, through its own launcher, and returns a message
    /// when it can't, null otherwise.</summary>
    public static string? Play(GameState s)
    {
        var g = s.Game;
        // A game that starts only from its own launcher is refused before anything runs, even in
        // design mode.
        if (StoreLaunch.OwnLauncherOnly(s)) return "Start " + g.Name + " from its own launcher";
        // In design mode nothing is started and play reports success.
        if (Host.Design != null) return null;
        try
        {
            if (StoreLaunch.Command(g, null, null, null, null) is not { } start) return $"Couldn't find how {StoreName(g)} starts {g.Name}: refresh the library.";
            // The started process is only disposed; the game keeps running on its own.
            Process.Start(start)?.Dispose();
            return null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A game added by hand is started directly, so the message names no store.
            return $"Couldn't start {g.Name}{(g.Store == Store.Manual ? "" : " through " + StoreName(g))}: {e.Message}";
        }
    }

    /// <summary>What play does with this entry in one phrase: through its store, or straight for a
    /// game added by hand, which has no store to ask. A collection member is explained too, because
    /// the store may open another game of the collection first.</summary>
    public static string? PlayVia(Game g)
    {
        if (g.Store == Store.Manual) return "Start " + FileName(g.ExePath);
        return Collections.Member(g.Id) is not null
            ? $"Play through {StoreName(g)}, then pick {g.Name} in the game's menu if another game opens"
            : "Play through " + StoreName(g);
    }
    public static readonly string[] Stores = StoreNames.Sections;
    /// <summary>
    /// A game hosted through the AGS library records through that library's DLL whatever its
    /// graphics API; otherwise D3D11, then D3D9 by engine, then D3D12.
    /// </summary>
    public static string RecorderDll(GameState s) => !s.AgsHost ? s.Records11 ? "d3d11.dll" : BelraRex.Records9(s.Engine) ? "d3d9.dll" : "d3d12.dll" : "amd_ags_x64.dll";
    public static string RecorderFiles(GameState s) => BelraRex.RecorderFile(s, RecorderDll(s)) + (s.Preload is { } p ? " and " + p : "");
    /// <summary>
    /// A path with no separator gives -1 + 1 = 0, so the whole string is the file name.
    /// </summary>
    public static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
    public static string N(long? n) => n?.ToString("N0") ?? "—";
    /// <summary>A timestamp in one idiom: the day when that isn't plain, the time otherwise.</summary>
    public static string When(DateTimeOffset at)
    {
        var t = at.LocalDateTime;
        // Today and yesterday read with a time; any older day reads as a date only.
        return t.Date == DateTime.Today ? "today at " + Time(t, "t")
            : t.Date == DateTime.Today.AddDays(-1) ? "yesterday at " + Time(t, "t")
            : $"on {t:d}";
    }

    // Windows may put a narrow no-break space between the time and AM/PM; a plain space takes its place.
    public static string Time(DateTime t, string format) => t.ToString(format).Replace('\u202F', ' ');

    /// <summary>A cache's disk use and what removing it would free.</summary>
    public static string KeptSize(KeptCache k) => Format.Bytes(k.Bytes) + " · " + (k.Frees > 0 ? "frees " + Format.Bytes(k.Frees) : "takes no extra space");
    public static string Vendor(GpuVendor v) => v switch { GpuVendor.Nvidia => "NVIDIA", GpuVendor.Amd => "AMD", GpuVendor.Intel => "Intel", _ => "GPU" };
    /// <summary>
    /// Unreal versions are shortened to "UE" in the label.
    /// </summary>
    public static string Engine(EngineInfo e) => e == null ? "Unknown engine" : Format.Engine(e, e.Family == "Unreal" ? "UE" : null) + Guessed(e);
    // Only when the folder had no version for it to read: a measured version isn't a guess.
    public static string Guessed(EngineInfo e) => !e.VersionGuessed ? "" : " (guessed)";

    /// <summary>A known stutter's one-line label for tips and tiny badges: severity, the reason,
    /// and its source. Null when nothing's known.</summary>
    public static string? StutterTip(GameState s)
    {
        var k = s.KnownStutter;
        if (k == null) return null;
        return $"{(k.Severity == StutterSeverity.Severe ? "Severe" : "Moderate")} shader-compilation stutter: {k.Reason}.\nSource: {k.Source} (checked {k.Date})";
    }
    public static string StoreName(Game g) => StoreNames.Of(g);

    /// <summary>Where a game list found a game: <paramref name="storeNames"/> are the store names
    /// present on its entries, any count. Two or fewer are named, more are counted; Steam shortcut
    /// entries read as "Steam", and a game added by hand names no store.</summary>
    public static string FoundIn(IEnumerable<string> storeNames)
    {
        // Shortcuts fold into Steam before counting, so Steam and a Steam shortcut count as one
        // store.
        var found = storeNames.Select(n => n == SteamShortcut ? "Steam" : n).ToHashSet();
        // Names are taken in the order of Stores, not the order given, and anything not in Stores
        // is left out.
        var ours = Stores.Where(n => n != AddedByYou && found.Contains(n)).ToList();
        // Three or more stores read as a count, as "3 stores"; none gives an empty string.
        return ours.Count > 2 ? $"{ours.Count} stores" : string.Join(" and ", ours);
    }

    /// <summary>
    /// A measured size wins; an estimate is marked with ≈ so it isn't read as measured.
    /// </summary>
    public static string Cache(GameState s) => s.DiskBytes is { } b ? Format.Bytes(b) : s.EstimatedCacheBytes is { } e ? "≈ " + Format.Bytes(e) : "—";

    /// <summary>How long the compile took: measured wins, estimated otherwise, no column value when neither.</summary>
    public static TimeSpan? CompileTime(GameState s) => s.LastWarmTime ?? s.EstimatedWarmTime;
    public static string? CacheTip(GameState s) => s.DiskBytes == null && s.EstimatedCacheBytes != null ? "Estimated driver cache if compiled" : null;
    public static string TagTip(MiddlewareTag t) => Format.Middleware(t, GpuBackends.OwnDriver(Host.Core.Vendor) == GpuVendor.Nvidia) + "\n    " + string.Join(", ", t.Dlls);
}
