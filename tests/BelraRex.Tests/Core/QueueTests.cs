/*
 * These tests run the core's compile queue end to end over a game made by Game: a ForzaTech
 * install added by hand, plus a recording database in its store folder. That database holds one
 * root signature blob and a chosen number of pipeline streams. Until polls a condition in the
 * background so tests can wait on the queue, while QueueChanged handlers, Line and saved
 * GameRecords let them check stages, progress, pause, stop, resume, ordering, plan checks, idle
 * waits and driver staleness. The last two tests drive DriverNotice and the Avalonia app's toast
 * action.
 */
using System.Security.Cryptography;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Planning;
using BelraRex.Core.Vulkan;
using BelraRex.Tests.Readers;
using BelraRex.Ui.Models;
using Avalonia.Headless.XUnit;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The core's queue over a made-up install and recording, warmed by the stand-in child.</summary>
public sealed class QueueTests
{
    /// <summary>
    /// Every pipeline stream shares this one serialized root signature. Its SHA-1 hex is the key
    /// for both the blob and each stream's reference to it.
    /// </summary>
    private static readonly byte[] RsDoc = RootSig.Serialize(new RootSig.Desc(0x1, [[0, 0, 0, 8, 0, 0, 0, 0]], RangeOffsets: true), []);

    /// <summary>
    /// Returns the SHA-1 hash of the bytes in the hex form PsoDb.Hex gives, which is the form the
    /// recording refers to.
    /// </summary>
    private static string Sha(byte[] b) => PsoDb.Hex(SHA1.HashData(b));

    /// <summary>
    /// A ForzaTech game added by hand, and its recording in the data folder: the root signature and
    /// <paramref name="pipelines"/> graphics pipelines of the game's two shaders; the core runs on
    /// <paramref name="vendor"/>, or this machine's GPU when null.
    /// </summary>
    internal static async Task<(Kernel K, string Id)> Game(TempHome home, int pipelines, IGpuVendorBackend? vendor = null)
    {
        var dir = Path.Combine(home.Home, "Games", "Forza");
        Installs.ForzaTech(dir);
        var exe = Installs.File(dir, "ForzaHorizon5.exe", "MZ"u8.ToArray());
        // A null vendor is passed straight to the core, which then uses this machine's GPU.
        var k = new Kernel(new AppStore(home.Data), vendor);
        await k.ScanAsync(CancellationToken.None);
        // The id comes from the manual add, so the game must be added before its store folder can
        // be made.
        var id = k.AddManualGame(exe).Game.Id;
        // Stages 1 and 2 point at the hashes of Installs.Vs12 and Installs.Ps12, the two shaders
        // the install wrote.
        var stages = new Dictionary<int, string> { [1] = Sha(Installs.Vs12), [2] = Sha(Installs.Ps12) };
        Directory.CreateDirectory(k.Store.GameDir(id));
        // The recording goes under Kernel.RecordingDb in the game's store folder, where the core
        // looks for it.
        using (var f = File.Create(Path.Combine(k.Store.GameDir(id), Kernel.RecordingDb)))
        {
            // The blob is written first, and each stream names it by its hash.
            PsoDb.WriteBlob(f, Sha(RsDoc), RsDoc);
            // Each stream differs only in the single value i, so pipelines 1 to N are distinct.
            // With 0, only the blob is written, which the core treats as having no recording.
            for (uint i = 1; i <= pipelines; i++)
                PsoDb.Write(f, 'S', PsoDb.Stream(Sha(RsDoc), stages, [new("POSITION", 0, 6, uint.MaxValue, 0, 0, 0)], 3, [i], 0, null, -1, null, null, null));
        }
        return (k, id);
    }

    internal static async Task Until(Func<bool> what)
    {
        // It makes up to 1000 tries 10 ms apart, about 10 seconds in all. The last check fails the
        // test if the condition never held.
        for (var i = 0; i < 1000 && !what(); i++) await Task.Delay(10);
        Assert.True(what());
    }

    /// <summary>
    /// Single makes a test fail if the game has no queue line or more than one.
    /// </summary>
    private static QueueItem Line(Kernel k, string id) => k.Queue.Single(q => q.GameId == id);

    [Fact]
    public async Task AQueuedGameGoesThroughEveryStageToWarmed()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 3);
        Assert.Equal(GameStatus.Ready, k.Games.Single(s => s.Game.Id == id).Status);
        var seen = new List<QueueStage>();
        // The handler can run off the test thread, so seen is locked. Only changes of stage are
        // kept, so repeated progress events on one stage count once.
        k.QueueChanged += q => { lock (seen) if (seen.Count == 0 || seen[^1] != q.Stage) seen.Add(q.Stage); };

        k.Enqueue(id);
        Assert.Equal(QueueStage.Waiting, Line(k, id).Stage);
        k.StartQueue();
        await Until(() => Line(k, id).Stage == QueueStage.Done);

        Assert.Equal([QueueStage.Waiting, QueueStage.Indexing, QueueStage.Planning, QueueStage.Materializing, QueueStage.Warming, QueueStage.Done], seen);
        // Progress counts pipelines, so all 3 recorded ones are done out of 3.
        Assert.Equal((3L, 3L), (Line(k, id).Progress!.Done, Line(k, id).Progress!.Total));
        // A line can reach Done before the running and compiling flags drop, so the test waits for
        // both before reading the game's status.
        await Until(() => !k.QueueRunning && !k.Compiling);
        var s = k.Games.Single(g => g.Game.Id == id);
        Assert.Equal(GameStatus.Warmed, s.Status);
        Assert.Equal(3, s.Plan!.Recorded);
        Assert.Equal(3, s.LastWarmTried);
        // A new core over the same data reads Warmed from the store.
        var again = Assert.Single(await new Kernel(new AppStore(home.Data)).ScanAsync(CancellationToken.None));
        Assert.Equal(GameStatus.Warmed, again.Status);
    }

    [Fact]
    public async Task AVulkanGameCompilesFromThePipelinesItsRecorderLeftInItsInbox()
    {
        using var home = new TempHome();
        var dir = Path.Combine(home.Home, "Games", "CS");
        Installs.Source2(dir);
        // This boot.vcfg picks -vulkan, which makes the Source2 game compile from its Vulkan
        // inboxes instead of a recording database.
        Installs.File(dir, "game/csgo/cfg/boot.vcfg", "\"DefaultRenderSystemOption\" \"-vulkan\""u8.ToArray());
        var exe = Installs.File(dir, "game/bin/win64/cs2.exe", "MZ"u8.ToArray());
        var k = new Kernel(new AppStore(home.Data));
        await k.ScanAsync(CancellationToken.None);
        var id = k.AddManualGame(exe, dir).Game.Id;
        var inbox = Path.Combine(home.Root, "inbox");
        Directory.CreateDirectory(inbox);
        using (var f = File.Create(Path.Combine(inbox, "belrarex.1.foz")))
        {
            Foz.WriteMagic(f);
            // Five graphics entries, named 1 to 5, go into one file in the inbox.
            for (var i = 1; i <= 5; i++) Foz.AppendName(f, Foz.Graphics, (ulong)i);
        }
        // The inbox is set on the game's saved record. A new record is made if LoadGame has
        // nothing for the game yet.
        var r = k.Store.LoadGame(id) ?? new GameRecord();
        r.VulkanInboxes = [inbox];
        k.Store.SaveGame(id, r);

        k.Compile(id);
        await Until(() => Line(k, id).Stage is QueueStage.Done or QueueStage.Failed);

        // Five entries give five pipelines done, and the compile leaves VulkanPlan.RecordingFile
        // in the game's store folder.
        Assert.Equal((QueueStage.Done, 5L), (Line(k, id).Stage, Line(k, id).Progress!.Done));
        Assert.True(File.Exists(Path.Combine(k.Store.GameDir(id), VulkanPlan.RecordingFile)));
        Assert.Equal(GameStatus.Warmed, k.Games.Single(s => s.Game.Id == id).Status);
    }

    [Fact]
    public async Task AQueueRunQueuesItsGamesStartsTheQueueAndIsDoneWhenTheyAre()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 2);
        var run = new QueueRun(k);

        // With whenIdle false the games are queued to run now: Start returns true and the queue is
        // running at once.
        Assert.True(run.Start([id], whenIdle: false));
        Assert.True(k.QueueRunning);
        await Until(() => run.Done);
        Assert.Equal(GameStatus.Warmed, k.Games.Single(s => s.Game.Id == id).Status);
    }

    [Fact]
    public async Task AGameQueuedForIdleWaitsThroughAStartAndCompilesOnceThePcIsIdle()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 2);
        var idle = false;
        k.Idle = () => idle;
        // IdleEvery is static and shared by every core. It is shortened so idle checks happen
        // during the test, and put back to 30 seconds in finally.
        Kernel.IdleEvery = TimeSpan.FromMilliseconds(50);
        try
        {
            k.EnqueueWhenIdle(id);
            k.StartQueue();
            // 300 ms spans several 50 ms checks while Idle returns false. The line stays Waiting
            // with IdleNote, and WaitsOnItsOwn reports it.
            await Task.Delay(300);
            Assert.Equal((QueueStage.Waiting, Kernel.IdleNote), (Line(k, id).Stage, Line(k, id).Note));
            Assert.True(Kernel.WaitsOnItsOwn(Line(k, id)));

            idle = true;
            await Until(() => Line(k, id).Stage == QueueStage.Done);
            Assert.Equal(GameStatus.Warmed, k.Games.Single(s => s.Game.Id == id).Status);
        }
        finally { Kernel.IdleEvery = TimeSpan.FromSeconds(30); }
    }

    [Fact]
    public async Task RightAwayGoesBeforeTheWaitingGamesAndAMovePutsAGameWhereAsked()
    {
        using var home = new TempHome();
        // Only the core is needed here, and the queued ids a, b and c are not added as games.
        var (k, _) = await Game(home, 0);

        foreach (var id in new[] { "a", "b", "c" }) k.Enqueue(id);
        // An id already waiting is moved to the front rather than added twice.
        k.EnqueueRightAway("c");
        Assert.Equal(["c", "a", "b"], k.Queue.Select(q => q.GameId));
        // The position is counted from zero, so 2 puts c last of three.
        k.MoveInQueue("c", 2);
        Assert.Equal(["a", "b", "c"], k.Queue.Select(q => q.GameId));
        // Queueing an id that is already queued leaves the order as it was.
        k.Enqueue("a");
        Assert.Equal(["a", "b", "c"], k.Queue.Select(q => q.GameId));
    }

    [Fact]
    public async Task APlanCheckAddsALinePerGameThatEndsWithWhatThePlannerSays()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 1);

        // A plan check adds its own PlanCheck line for the game and ends with the planner's note.
        // It never starts a compile, as Compiling stays false.
        k.CheckPlansNow();
        await Until(() => k.Queue.Any(q => q is { PlanCheck: true, Stage: QueueStage.Done }));

        var check = Assert.Single(k.Queue);
        Assert.Equal((id, "planned from a recording"), (check.GameId, check.Note));
        Assert.False(k.Compiling);
    }

    [Fact]
    public async Task AGameWithoutARecordingFailsWithWhatToDo()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 0);

        k.Compile(id);
        await Until(() => Line(k, id).Stage == QueueStage.Failed);

        Assert.Equal("turn on recording and play for about 5 minutes", Line(k, id).Error);
        Assert.Equal(GameStatus.Ready, k.Games.Single(s => s.Game.Id == id).Status);
    }

    [Fact]
    public async Task PauseHoldsTheCompileAndResumeCarriesItToTheEnd()
    {
        using var home = new TempHome();
        // Three hundred pipelines give enough work for pause, stop and remove to land during
        // Warming.
        var (k, id) = await Game(home, 300);
        k.Compile(id);
        await Until(() => Line(k, id) is { Stage: QueueStage.Warming, Progress.Done: > 0 });

        k.PauseQueue();
        // Pausing changes the stage to Paused with PausedNote at once.
        Assert.Equal((QueueStage.Paused, Kernel.PausedNote), (Line(k, id).Stage, Line(k, id).Note));
        await Task.Delay(300);
        var held = Line(k, id).Progress!.Done;
        await Task.Delay(300);
        // Two reads 300 ms apart show no progress while paused. The queue and the compile still
        // count as running.
        Assert.Equal(held, Line(k, id).Progress!.Done);
        Assert.True(k.QueueRunning && k.Compiling);

        k.ResumeQueue();
        // Resuming returns the line to Warming at once.
        Assert.Equal(QueueStage.Warming, Line(k, id).Stage);
        await Until(() => Line(k, id).Stage == QueueStage.Done);
        Assert.Equal(300L, Line(k, id).Progress!.Done);
    }

    [Fact]
    public async Task StopEndsTheCompileAndQueuedAgainItCarriesOnWhereItStopped()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 300);
        k.Compile(id);
        await Until(() => Line(k, id) is { Stage: QueueStage.Warming, Progress.Done: > 0 });

        k.StopQueue();
        await Until(() => Line(k, id).Stage == QueueStage.Stopped);
        await Until(() => !k.Compiling);
        Assert.False(k.QueueRunning);
        // Stopping saves ResumeAt, the point the compile had reached. A value from 1 to 299 shows
        // it stopped partway.
        var stoppedAt = k.Store.LoadGame(id)!.ResumeAt;
        Assert.InRange(stoppedAt, 1, 299);
        Assert.Equal(GameStatus.Ready, k.Games.Single(s => s.Game.Id == id).Status);

        var first = -1L;
        // This keeps the first progress count the second compile reports during Warming.
        k.QueueChanged += q => { if (q.Stage == QueueStage.Warming && q.Progress is { Done: > 0 } p && first < 0) first = p.Done; };
        k.Compile(id);
        await Until(() => Line(k, id).Stage == QueueStage.Done);
        // The second compile carries on after the saved point: stopped at 120, its first count
        // would be 121.
        Assert.Equal(stoppedAt + 1, first);
        Assert.Equal(GameStatus.Warmed, k.Games.Single(s => s.Game.Id == id).Status);
    }

    [Fact]
    public async Task RemoveTakesAWaitingGameOutAndStopsARunningOne()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 300);

        k.Enqueue(id);
        // Removing a waiting game takes its line out at once.
        k.Remove(id);
        Assert.Empty(k.Queue);

        k.Compile(id);
        await Until(() => Line(k, id) is { Stage: QueueStage.Warming, Progress.Done: > 0 });
        // Removing a running game stops its compile, and its line stays gone after the compile
        // ends. The game's status goes back to Ready, not Warmed.
        k.Remove(id);
        Assert.Empty(k.Queue);
        await Until(() => !k.Compiling && !k.QueueRunning);
        Assert.Empty(k.Queue);
        Assert.Equal(GameStatus.Ready, k.Games.Single(s => s.Game.Id == id).Status);
    }

    [Fact]
    public async Task AChangedDriverMakesTheWarmedGameStaleUntilDismissedAndTheUpdateModeCompilesItAgain()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 2);
        k.Compile(id);
        await Until(() => Line(k, id).Stage == QueueStage.Done);
        Assert.Empty(k.StaleGames());
        Assert.False(k.ShouldNotifyStale());

        // The game was warmed for another driver than the one there now.
        var r = k.Store.LoadGame(id)!;
        // Any version other than the current driver's marks the warm as made for another driver.
        r.WarmedDriverVersion = "0.0-old";
        k.Store.SaveGame(id, r);
        // A new core's scan compares the saved driver version with the current one and marks the
        // game Stale.
        var after = new Kernel(new AppStore(home.Data));
        await after.ScanAsync(CancellationToken.None);
        Assert.Equal(GameStatus.Stale, Assert.Single(after.DriverStaleGames()).Status);
        Assert.Equal([id], after.StaleGames().Select(s => s.Game.Id));
        Assert.True(after.ShouldNotifyStale());

        // Dismissing is saved, so a later core does not notify either.
        after.DismissStale();
        Assert.False(after.ShouldNotifyStale());
        var later = new Kernel(new AppStore(home.Data));
        await later.ScanAsync(CancellationToken.None);
        Assert.False(later.ShouldNotifyStale());

        // With the update mode this test sets as 2, ApplyDriverUpdateMode queues the stale game,
        // compiles it and leaves no driver-stale games.
        later.Settings = DriverUpdateChoice.With(later.Settings, 2);
        later.ApplyDriverUpdateMode();
        await Until(() => later.Queue.Any(q => q.Stage == QueueStage.Done));
        Assert.Empty(later.DriverStaleGames());
        Assert.Equal(GameStatus.Warmed, later.Games.Single(s => s.Game.Id == id).Status);
    }

    /// <summary>Marks the game compiled an hour ago for that driver and game version, as a compile leaves it.</summary>
    private static void Warmed(Kernel k, string id, string driver, string? version)
    {
        // LoadGame can return null for a game with nothing saved, so a new record is used then.
        var r = k.Store.LoadGame(id) ?? new GameRecord();
        (r.WarmedAt, r.WarmedDriverVersion, r.WarmedGameVersion) = (DateTimeOffset.Now.AddHours(-1), driver, version);
        k.Store.SaveGame(id, r);
        // RefreshGame makes the core's game state reflect the record just saved.
        k.RefreshGame(id);
    }

    [Fact]
    public async Task TheDriverNoticeNamesTheGamesTheDriverLeftStaleAndIsNotShownForAGameOnlyUpdated()
    {
        using var home = new TempHome();
        var (k, id) = await Game(home, 1);
        var shown = new List<IReadOnlyList<GameState>>();
        // The notice hands the games it shows to the callback, which collects them in shown.
        var notice = new DriverNotice(shown.Add);

        // The driver matches and only the game version differs, so staleness is reported but the
        // notice is not shown.
        Warmed(k, id, k.Vendor.Gpu.DriverVersion, "0-old");
        Assert.True(k.ShouldNotifyStale());
        Assert.False(notice.Show(k));
        Assert.Empty(shown);

        // With an older driver the notice is shown and lists this game.
        Warmed(k, id, "0.0-old", null);
        Assert.True(notice.Show(k));
        Assert.Equal([id], shown.Single().Select(s => s.Game.Id));
    }

    [AvaloniaFact]
    public async Task TheNoticesCompileNowQueuesTheGamesTheDriverLeftStaleAndStartsTheQueue()
    {
        using var home = new TempHome();
        // Task.Run builds the game on the thread pool rather than on the Avalonia test thread.
        var (old, id) = await Task.Run(() => Game(home, 2));
        Warmed(old, id, "0.0-old", null);
        ((BelraRex.Ui.App)Avalonia.Application.Current!).Start([]);
        var k = Assert.IsType<Kernel>(Host.Core);
        await Until(() => k.DriverStaleGames().Count == 1);

        // The compile-stale action queues the game at once, since its line is already there on the
        // next line.
        BelraRex.Ui.App.OnToast(new Dictionary<string, string> { ["action"] = "compile-stale" });

        Assert.Equal(id, Line(k, id).GameId);
        await Until(() => Line(k, id).Stage == QueueStage.Done);
        Assert.Empty(k.DriverStaleGames());
    }
}
