/*
 * Drives the Before/After run on the core kernel, with sessions written straight into the store as
 * the recorder would leave them. It walks through the stages from clearing the cache, recording
 * before, compiling and recording after, to done. It checks the report's tiles and rows, a before
 * run that is too short, and voiding the run when the driver changes. The last test runs the
 * headless app to check that moving into Done opens one report window.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Planning;
using BelraRex.Core.Vendors;
using BelraRex.Tests.Readers;
using BelraRex.Tests.Ui;
using BelraRex.Ui;
using BelraRex.Ui.Models;
using static BelraRex.Tests.Core.ReportsTests;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The core's Before/After over sessions the recorder would leave: the run's stages, its
/// report's numbers and the sessions' history.</summary>
public sealed class BeforeAfterTests
{
    /// <summary>
    /// Three hours ago, so every time placed relative to it (+5 min, +30 min, +1 h, +2 h) is still
    /// in the past.
    /// </summary>
    private static readonly DateTimeOffset Armed = DateTimeOffset.Now.AddHours(-3);

    /// <summary>A run whose before session is pinned and compiled since, its after recording armed.</summary>
    private static void AfterArmed(TempHome home, SessionSnapshot before, string driverId)
    {
        // Pins the before session and sets the record as the recorder would leave it. The warm-up
        // is 30 minutes after Armed and the after recording is armed at 1 hour, with the driver id
        // passed in. The stored driver id is what the voiding check compares against.
        var store = new AppStore(home.Data);
        Snapshots.Write(store, Id, before);
        Snapshots.Pin(store, Id, before.LaunchUnixMs, "before");
        store.SaveGame(Id, new GameRecord
        {
            WarmedAt = Armed.AddMinutes(30), WarmedDriverVersion = "565.90",
            BeforeAfter = new BeforeAfterRecord { Stage = BeforeAfterStage.AfterArmed, ArmedAt = Armed.AddHours(1), DriverId = driverId, Build = "42" },
        });
    }

    [Fact]
    public async Task ABeforeAndAnAfterRunAroundTheCompileGiveTheReportsNumbers()
    {
        using var home = new TempHome();
        var (k, id) = await QueueTests.Game(home, 3, Nvidia);
        // Reads the stage from the kernel's game list, which is where the kernel surfaces each
        // change.
        BeforeAfterStage? Stage() => k.Games.Single(g => g.Game.Id == id).BeforeAfter?.Stage;

        // The argument 5 comes back as the run's minutes in BeforeAfterInfo.
        k.StartBeforeAfter(id, 5);
        k.BeforeAfterRecorderReady(id);
        // The before session: 400 s of play, 12 shader stutters, and 60 cache hits against 40
        // compiles. Writing it is not enough: RefreshGame makes the kernel read it.
        Snapshots.Write(k.Store, id, Session(DateTimeOffset.Now.AddSeconds(1), play: 400, shaderStutters: 12, hits: 60, compiles: 40));
        k.RefreshGame(id);
        // No report exists until the run reaches Done.
        Assert.Null(k.BeforeAfterReport(id));
        k.ContinueBeforeAfter(id);
        // Continuing from the before recording starts the compile. The test then polls until the
        // stage reaches AfterReady.
        Assert.Equal(BeforeAfterStage.Compiling, Stage());
        await QueueTests.Until(() => Stage() == BeforeAfterStage.AfterReady);

        k.ContinueBeforeAfter(id);
        // Continuing from AfterReady clears the cache again before the after recording, just as
        // the start cleared it before the before run.
        Assert.Equal(BeforeAfterStage.ClearAfterDone, Stage());
        k.BeforeAfterRecorderReady(id);
        Snapshots.Write(k.Store, id, Session(DateTimeOffset.Now.AddSeconds(1), play: 320, shaderStutters: 1, hits: 99, compiles: 1));
        k.RefreshGame(id);
        // Once the after session is read, the stage becomes AfterPlaying and PlayedSeconds holds
        // the 320 s played.
        Assert.Equal(new BeforeAfterInfo(BeforeAfterStage.AfterPlaying, 5, null, 320), k.Games.Single(g => g.Game.Id == id).BeforeAfter);
        k.ContinueBeforeAfter(id);

        Assert.Equal(BeforeAfterStage.Done, Stage());
        var r = k.BeforeAfterReport(id);
        Assert.Equal((12, 1), (r.Compare.Before.ShaderStutters, r.Compare.After.ShaderStutters));
        // The report is built from the finished run and the kernel's GPU vendor.
        var report = BeforeAfter.Report("Forza", r, k.Vendor.Vendor);
        Assert.Equal(("SHADER COMPILATION STUTTERS", "12  →  1"), report.Tiles[0]);
        // The ready share is hits / (hits + compiles): 60 / (60 + 40) = 60% before and 99 / (99 +
        // 1) = 99% after.
        Assert.Equal(("READY FROM THE CACHE", "60%  →  99%"), report.Tiles[1]);
        // Play time is shown as minutes:seconds: 400 s → 6:40 and 320 s → 5:20.
        Assert.Contains(new ReportRow("Play time", "6:40", "5:20"), report.Rows);
        // Both sessions are in the history, newest first, with their shader stutters.
        Assert.Equal([1, 12], k.FrameHistory(id).Select(s => s.Stutters));
    }

    [Fact]
    public async Task ARunStartsFromAColdCacheAndATooShortBeforeRunIsPlayedAgain()
    {
        using var home = new TempHome();
        new AppStore(home.Data).SaveGame(Id, new GameRecord());
        var k = await Open(home);
        // One file in the driver's cache folder and one in the game's vkd3d-proton cache.
        // StartBeforeAfter is expected to delete both, so the before run starts cold.
        var driver = Path.Combine(NvidiaLinuxAppCache.CacheDir(k.Store.GameDir(Id)), new string('a', 32), new string('b', 16), "0.bin");
        var own = Path.Combine(k.Store.GameDir(Id), "proton-cache", "vkd3d", "vkd3d-proton.cache");
        foreach (var f in new[] { driver, own })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllBytes(f, new byte[64]);
        }
        Assert.Null(k.BeforeAfterBlocked(Id));

        k.StartBeforeAfter(Id, 5);
        Assert.False(File.Exists(driver) || File.Exists(own));
        Assert.Equal(new BeforeAfterInfo(BeforeAfterStage.ClearBeforeDone, 5, null, 0), k.Games.Single().BeforeAfter);
        k.BeforeAfterRecorderReady(Id);
        Assert.Equal(BeforeAfterStage.BeforeArmed, k.Games.Single().BeforeAfter?.Stage);
        Assert.True(k.Games.Single().RecorderInstalled);

        // A before session of only 150 s of play.
        Snapshots.Write(k.Store, Id, Session(DateTimeOffset.Now.AddSeconds(1), play: 150));
        k.RefreshGame(Id);
        Assert.Equal((BeforeAfterStage.BeforePlaying, 150d), (k.Games.Single().BeforeAfter?.Stage, k.Games.Single().BeforeAfter?.PlayedSeconds));
        k.ContinueBeforeAfter(Id);
        // 150 s is shown as 2 min, under the 3 min the message asks for. The run falls back to
        // ClearBeforeDone so the before run can be played again, with PlayedSeconds back at 0.
        Assert.Equal(new BeforeAfterInfo(BeforeAfterStage.ClearBeforeDone, 5, "The before run had 2 min of play, play at least 3 min.", 0),
            k.Games.Single().BeforeAfter);

        // Ending without compiling removes the run. After that there is no run to continue, so
        // ContinueBeforeAfter throws.
        k.EndBeforeAfter(Id, compile: false);
        Assert.Null(k.Games.Single().BeforeAfter);
        Assert.Throws<InvalidOperationException>(() => k.ContinueBeforeAfter(Id));
    }

    [Fact]
    public async Task ARunIsVoidedWhenTheDriverChangedSinceTheBeforeRecording()
    {
        using var home = new TempHome();
        // The stored driver id differs from the one the kernel reports at open. The run is voided
        // as soon as the store is loaded.
        AfterArmed(home, Session(Armed.AddMinutes(5)), "Nvidia|NVIDIA GeForce RTX 4070|560.00");
        var k = await Open(home);

        Assert.Equal(Kernel.DriverChanged, k.Games.Single().BeforeAfter?.Problem);
        // The same DriverChanged text is the exception message when the after recording is asked
        // for again.
        Assert.Equal(Kernel.DriverChanged, Assert.Throws<InvalidOperationException>(() => k.RecordAfterAgain(Id)).Message);
    }

    [AvaloniaFact]
    public void ABeforeAfterMovingIntoDoneOpensItsReportCardOnceAndOneSeenDoneAtStartNone()
    {
        using var home = new TempHome();
        // The kernel is first opened on a worker thread, and the wait blocks until that first open
        // has finished.
        Task.Run(() => Open(home)).Wait();
        MadeUpSteam.Games(home, "200");
        var store = new AppStore(home.Data);
        var driver = new Kernel(store).DriverId;
        // Game 100's after run was played and waits to be taken; game 200's Before/After was done before this start.
        foreach (var (id, stage) in new[] { (Id, BeforeAfterStage.AfterArmed), ("steam:200", BeforeAfterStage.Done) })
        {
            var (before, after) = (Session(Armed, play: 400, shaderStutters: 12, hits: 60, compiles: 40),
                Session(Armed.AddHours(2), play: 320, shaderStutters: 1, hits: 99, compiles: 1));
            Snapshots.Write(store, id, before);
            Snapshots.Write(store, id, after);
            Snapshots.Pin(store, id, before.LaunchUnixMs, "before");
            // Only the game already in Done gets its after session pinned. The other game's after
            // session is written but not yet taken.
            if (stage == BeforeAfterStage.Done) Snapshots.Pin(store, id, after.LaunchUnixMs, "after");
            store.SaveGame(id, new GameRecord { BeforeAfter = new BeforeAfterRecord { Stage = stage, ArmedAt = Armed.AddHours(1),
                Minutes = 5, DriverId = driver, Build = id == Id ? "42" : null } });
        }
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<ReportWindow>((w, _) => opened.Add(w));
        ((BelraRex.Ui.App)Application.Current!).Start([]);
        var k = Assert.IsType<Kernel>(Host.Core);
        Headless.Until(() => k.Games.Count == 2);

        // Continuing the game that waits in AfterArmed takes its after session and moves it to
        // Done, which opens the report window.
        k.ContinueBeforeAfter(Id);
        Headless.Until(() => opened.Count > 0);

        // Exactly one window opens. The game that was already Done at start opens none.
        var window = Assert.Single(opened);
        Assert.Equal("Before and after · Made Up", window.Title);
        Assert.Equal("12  →  1", window.FindControl<TextBlock>("TileStutters")!.Text);
        Assert.Equal("60%  →  99%", window.FindControl<TextBlock>("TileReady")!.Text);
        Assert.Contains(window.FindControl<Grid>("Details")!.Children.OfType<TextBlock>(), t => t.Text == "6:40");
        // Closes the report windows opened by the test.
        ReportWindow.CloseAll();
    }
}
