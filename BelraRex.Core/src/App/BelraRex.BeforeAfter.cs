using static BelraRex.Core.BeforeAfterStage;

namespace BelraRex.Core.App;

// The core's Before/After: a run recorded from a cold cache, BelraRex's compile, and a run recorded
// after it. The recorder leaves each session's snapshot in the game's folder; the two runs' snapshots
// are pinned with their tags, and the report compares them.
public sealed partial class BelraRex
{
    public const string DriverChanged = "The driver changed since the before recording, start over";
    public const string GameUpdated = "The game was updated since the before recording, start over";
    private const string NoRun = "No Before/After is running for this game";

    /// <summary>The tags the two runs' snapshots are pinned with.</summary>
    private const string BeforeTag = "before", AfterTag = "after";

    public string BeforeAfterBlocked(string gameId) =>
        Find(gameId) is not { } s ? "The game isn't in the list"
        : s.Engine is null || s.Status == GameStatus.Unsupported ? $"BelraRex can't compile {s.Game.Name}"
        : s.AnyAntiCheat ? $"{s.Game.Name} has {AntiCheatName(s)}, so its frames can't be recorded"
        : Vendor.Vendor == GpuVendor.Unknown ? "No graphics card BelraRex compiles for was found"
        : null;

    public void StartBeforeAfter(string gameId, int minutes, bool overlay = true, bool max = false)
    {
        if (BeforeAfterBlocked(gameId) is { } why) throw new InvalidOperationException(why);
        var build = Find(gameId)!.Game.Version;
        var cleared = ClearForRun(gameId, before: true);
        Change(gameId, r => r.BeforeAfter = new BeforeAfterRecord
        {
            Stage = ClearBeforeDone, ArmedAt = DateTimeOffset.Now, DriverId = DriverId, Overlay = overlay,
            Minutes = minutes, Build = build, Max = max, ClearPending = !cleared,
        });
    }

    public void BeforeAfterRecorderReady(string gameId)
    {
        var (s, b, info) = Run(gameId);
        if (info.Stage is not (ClearBeforeDone or ClearAfterDone)) return;
        // A clear that couldn't be done before goes first: the run must start without that cache.
        if (b.ClearPending && !ClearForRun(gameId, info.Stage == ClearBeforeDone))
            throw new IOException($"{s.Game.Name}'s shader cache is in use; close the game and try again");
        if (!s.RecorderInstalled)
        {
            InstallRecorder(gameId);
            if (Find(gameId) is { RecorderInstalled: false } left)
                throw new InvalidOperationException($"The recorder couldn't be put in {s.Game.Name}: {left.RecorderFailure}");
        }
        Change(gameId, r =>
        {
            r.BeforeAfter!.Stage = info.Stage == ClearBeforeDone ? BeforeArmed : AfterArmed;
            r.BeforeAfter.ArmedAt = DateTimeOffset.Now;
            r.BeforeAfter.ClearPending = false;
        });
    }

    public void ContinueBeforeAfter(string gameId)
    {
        var (s, b, info) = Run(gameId);
        if (IsVoided(info.Problem)) throw new InvalidOperationException(info.Problem);
        switch (info.Stage)
        {
            case ClearBeforeDone or ClearAfterDone when b.ClearPending:
                var cleared = ClearForRun(gameId, info.Stage == ClearBeforeDone);
                Change(gameId, r => r.BeforeAfter!.ClearPending = !cleared);
                break;
            case BeforePlaying or AfterPlaying:
                var before = info.Stage == BeforePlaying;
                var run = RunOf(gameId, b)!;
                if (BeforeAfter.RunProblem(run, before) is { } problem)
                {
                    // A run that can't be compared is played again, from a cold cache again.
                    Again(gameId, before, problem);
                    break;
                }
                Pin(gameId, run.LaunchUnixMs, before ? BeforeTag : AfterTag);
                Change(gameId, r =>
                {
                    r.BeforeAfter!.Stage = before ? BeforeAfterStage.Compiling : Done;
                    r.BeforeAfter.ArmedAt = DateTimeOffset.Now;
                    r.BeforeAfter.Problem = null;
                });
                if (before) CompileFor(gameId, b);
                break;
            case AfterReady:
                Again(gameId, before: false, null);
                break;
        }
    }

    public void RecordAfterAgain(string gameId)
    {
        var (_, _, info) = Run(gameId);
        if (IsVoided(info.Problem)) throw new InvalidOperationException(info.Problem);
        if (info.Stage < AfterReady) throw new InvalidOperationException("The game isn't compiled for its after recording yet");
        foreach (var old in Snapshots.List(Store, gameId).Where(x => x is { Pinned: true, Tag: AfterTag }))
            Snapshots.Pin(Store, gameId, old.LaunchUnixMs, null);
        Again(gameId, before: false, null);
    }

    public void EndBeforeAfter(string gameId, bool compile)
    {
        if (Store.LoadGame(gameId)?.BeforeAfter is not { Stage: { } stage } b) return;
        Change(gameId, r =>
        {
            r.BeforeAfter!.Stage = null;
            r.BeforeAfter.Problem = null;
            r.BeforeAfter.ClearPending = false;
        });
        // Ended before its compile, the game is compiled all the same when that was asked.
        if (compile && stage < BeforeAfterStage.Compiling) CompileFor(gameId, b);
    }

    public BeforeAfterResult BeforeAfterReport(string gameId)
    {
        var runs = Snapshots.List(Store, gameId);
        if (runs.FirstOrDefault(x => x is { Pinned: true, Tag: BeforeTag }) is not { } before
            || runs.FirstOrDefault(x => x is { Pinned: true, Tag: AfterTag }) is not { } after
            || after.LaunchUnixMs <= before.LaunchUnixMs)
            return null;
        var b = Store.LoadGame(gameId)?.BeforeAfter;
        var notCold = before.D3D11 && Vendor.Vendor == GpuVendor.Amd ? BeforeAfter.MaybeWarm
            : b?.ClearGap == true ? BeforeAfter.VulkanNotCold : null;
        return new(before, after, BeforeAfter.Compare(before, after, notCold, b?.DxShared == true, b?.Max == true));
    }

    public IReadOnlyList<FrameSession> FrameHistory(string gameId) =>
        [.. Snapshots.List(Store, gameId).Select(s => (Snapshot: s, Stats: BeforeAfter.Stats(s)))
            .Select(x => new FrameSession(x.Snapshot.LaunchUnixMs, TimeSpan.FromMilliseconds(x.Snapshot.DurationMs),
                x.Snapshot.Low1PctFps, x.Snapshot.D3D11 ? x.Stats.Hitches : x.Stats.ShaderStutters, x.Snapshot.D3D11))];

    /// <summary>
    /// A game's Before/After as its state shows it: a recorder-ready run moves to playing once the
    /// recorder left a session since, and a compile to after-ready once the game was compiled since
    /// it began. Null when none runs.
    /// </summary>
    private BeforeAfterInfo? BeforeAfterOf(Game g, GameRecord r)
    {
        if (r.BeforeAfter is not { Stage: { } stage } b) return null;
        var run = stage is BeforeArmed or BeforePlaying or AfterArmed or AfterPlaying ? RunOf(g.Id, b) : null;
        stage = stage switch
        {
            BeforeArmed when run is not null => BeforePlaying,
            AfterArmed when run is not null => AfterPlaying,
            BeforeAfterStage.Compiling when r.WarmedAt > b.ArmedAt => AfterReady,
            _ => stage,
        };
        // Past the before recording, the two runs compare only on the same driver and game build.
        var voided = stage < BeforeAfterStage.Compiling ? null
            : b.DriverId != DriverId ? DriverChanged
            : b.Build != g.Version ? GameUpdated : null;
        return new(stage, b.Minutes, voided ?? b.Problem, run?.PlaySeconds ?? 0, b.ClearPending);
    }

    /// <summary>When the game was last played: its last play window, else the newest session the recorder left.</summary>
    private DateTimeOffset? PlayedAtOf(string gameId, GameRecord r) =>
        r.LastPlay?.From ?? (Snapshots.List(Store, gameId).FirstOrDefault() is { } s ? DateTimeOffset.FromUnixTimeMilliseconds(s.LaunchUnixMs) : null);

    private static bool IsVoided(string? problem) => problem is DriverChanged or GameUpdated;

    /// <summary>The game, its running Before/After and how its state shows it; throws when none runs.</summary>
    private (GameState State, BeforeAfterRecord Record, BeforeAfterInfo Info) Run(string gameId) =>
        Find(gameId) is { } s && Store.LoadGame(gameId) is { BeforeAfter: { } b } r && BeforeAfterOf(s.Game, r) is { } info
            ? (s, b, info)
            : throw new InvalidOperationException(NoRun);

    /// <summary>The newest session the recorder left since the run's step was armed.</summary>
    private SessionSnapshot? RunOf(string gameId, BeforeAfterRecord b) =>
        Snapshots.List(Store, gameId).FirstOrDefault(x => x.LaunchUnixMs >= b.ArmedAt.ToUnixTimeMilliseconds());

    /// <summary>Pins a run's snapshot with its tag, taking the tag off the one it replaces.</summary>
    private void Pin(string gameId, long launchUnixMs, string tag)
    {
        foreach (var old in Snapshots.List(Store, gameId).Where(x => x.Pinned && x.Tag == tag && x.LaunchUnixMs != launchUnixMs))
            Snapshots.Pin(Store, gameId, old.LaunchUnixMs, null);
        Snapshots.Pin(Store, gameId, launchUnixMs, tag);
    }

    /// <summary>Readies a run to be played (again): its cache cleared, waiting for the recorder.</summary>
    private void Again(string gameId, bool before, string? problem)
    {
        var cleared = ClearForRun(gameId, before);
        Change(gameId, r =>
        {
            r.BeforeAfter!.Stage = before ? ClearBeforeDone : ClearAfterDone;
            r.BeforeAfter.Problem = problem;
            r.BeforeAfter.ClearPending = !cleared;
        });
    }

    /// <summary>
    /// Clears what a run must start without: before the first run the driver's cache of the game
    /// and the game's own, before the second only the game's own, so the compile stays. False when a
    /// file was held and stayed, so the clear must be done again before the run.
    /// </summary>
    private bool ClearForRun(string gameId, bool before)
    {
        if (before) ClearGameCache(gameId);
        ClearGameCache(gameId, gamePrecache: true);
        return (!before || GameCaches(gameId).Count == 0) && GameCaches(gameId, gamePrecache: true).Count == 0;
    }

    /// <summary>The compile between the two runs, at the biggest size when the run asked for it.</summary>
    private void CompileFor(string gameId, BeforeAfterRecord b)
    {
        if (b.Max) CompileMax(gameId);
        else Compile(gameId);
    }
}
