/*
 * Drives Warmer.Start and WarmRun through to their Completion results in three cases: a
 * shell-script child that ends without a done event, a fake process that never exits after Stop,
 * and a full run over a work folder holding both graphics pipelines and PSO records. Seen collects
 * the progress reports so that the last one, and the ones carrying a given note, can be checked.
 */
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Planning;
using BelraRex.Core.Vulkan;
using BelraRex.Core.Warming;

namespace BelraRex.Tests.Warming;

/// <summary>Warm runs through the stand-in child the warmer finds beside the program.</summary>
public sealed class WarmerTests
{
    /// <summary>
    /// Report may be called from a thread other than the test's, so the list is only touched under
    /// its lock, and All hands out a copy.
    /// </summary>
    private sealed class Seen : IProgress<WarmProgress>
    {
        private readonly List<WarmProgress> all = [];
        public void Report(WarmProgress value) { lock (all) all.Add(value); }
        public List<WarmProgress> All { get { lock (all) return [.. all]; } }
    }

    private static Game GameIn(string dir) => new("steam:570", "Game", Store.Steam, dir, Path.Combine(dir, "game.exe"));

    /// <summary>A work folder whose belrarex.foz holds <paramref name="pipelines"/> graphics pipelines.</summary>
    private static string Work(TempHome home, int pipelines)
    {
        var dir = Path.Combine(home.Root, "work");
        Directory.CreateDirectory(dir);
        // The file is closed when Work returns, so the warmer reads it complete; zero pipelines
        // leaves only the magic.
        using var f = File.Create(Path.Combine(dir, VulkanPlan.WorkFile));
        Foz.WriteMagic(f);
        for (var i = 1; i <= pipelines; i++) Foz.AppendName(f, Foz.Graphics, (ulong)i);
        return dir;
    }

    [Theory]
    [InlineData(0, "no_done_event")]
    [InlineData(3, "exit_code")]
    public async Task AChildThatEndsWithoutADoneEventFailsWithTheTextDiagnosticsReads(int code, string reason)
    {
        using var home = new TempHome();
        var work = Work(home, 5);
        var child = Path.Combine(home.Root, "belrarex_warm");
        // Doubled braces in the interpolated string are literal, so the script prints one progress
        // line, done 1 of 5, then exits with the given code.
        File.WriteAllText(child, $"#!/bin/sh\necho '{{\"event\":\"progress\",\"done\":1,\"total\":5}}'\nexit {code}\n");
        // The child cannot start without the execute bit, and this needs a Unix host with /bin/sh.
        File.SetUnixFileMode(child, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var result = await new Warmer { Exe = child }.Start(GameIn(work), work, new WarmOptions(Vulkan: true), new Seen()).Completion;

        // Done keeps the last reported count, 1, even though the run failed.
        Assert.Equal((WarmOutcome.Failed, 1L), (result.Outcome, result.Done));
        Assert.Equal(code == 0 ? "belrarex_warm exited without a done event" : "belrarex_warm exited with code 3", result.Error);
        Assert.Equal(reason, DiagnosticFailure.FromWarm(result.Error!).Reason);
    }

    /// <summary>A child stuck in the driver: it prints nothing more and outlives being killed.</summary>
    private sealed class StuckChild : TextReader, IWarmProcess
    {
        public TextReader Output => this;
        /// <summary>
        /// Neither this task nor the one from ReadLineAsync ever completes, and Kill does nothing,
        /// so the run sees no output and no exit.
        /// </summary>
        public Task<int?> Exited { get; } = new TaskCompletionSource<int?>().Task;
        public bool HasExited => false;
        public void Suspend(bool suspend) { }
        public void Kill() { }
        public override Task<string?> ReadLineAsync() => new TaskCompletionSource<string?>().Task;
    }

    [Fact]
    public async Task AStoppedChildThatDoesNotEndIsLeftAsStuck()
    {
        using var home = new TempHome();
        var wait = WarmRun.StopWait;
        // StopWait is static, so it is cut to 50 ms here and restored in finally so that later
        // tests get the usual wait.
        WarmRun.StopWait = TimeSpan.FromMilliseconds(50);
        try
        {
            var run = new WarmRun(new StuckChild(), home.Root, new WarmOptions(), null);
            run.Stop();
            var result = await run.Completion;

            Assert.Equal(WarmOutcome.Failed, result.Outcome);
            Assert.Equal("stuck", DiagnosticFailure.FromWarm(result.Error!).Reason);
        }
        finally
        {
            WarmRun.StopWait = wait;
        }
    }

    [Fact]
    public async Task SteamsPipelinesOfAD3D12GameAreWarmedFirstThenItsItemsAsOneRun()
    {
        using var home = new TempHome();
        var work = Work(home, 3);
        // Four 48-byte records of kind 'C', each differing in its first byte; the using block
        // closes the file before the warmer opens it.
        using (var db = File.Create(Path.Combine(work, "belrarex_gen.db")))
            for (byte i = 1; i <= 4; i++) PsoDb.Write(db, 'C', [i, .. new byte[47]]);
        var seen = new Seen();

        var result = await new Warmer().Start(GameIn(work), work, new WarmOptions(), seen).Completion;

        // The seven items are the three pipelines plus the four records, counted as one run.
        Assert.Equal((WarmOutcome.Finished, 7L, 7L), (result.Outcome, result.Done, result.Total));
        Assert.Equal(3, seen.All.Count(p => p.Note == SteamFirstRun.Note));
        Assert.Equal((7L, 7L), (seen.All[^1].Done, seen.All[^1].Total));
    }
}
