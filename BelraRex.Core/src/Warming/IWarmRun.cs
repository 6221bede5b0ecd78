using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core.Warming;

// One in-flight cache warming that the caller can pause, resume or stop.
public interface IWarmRun
{
    Task<WarmResult> Completion { get; }
    void Pause();
    void Resume();
    void Stop();
}

// Compiles Steam's pipelines of the game in a first pass, then runs the rest
// as a second pass, and reports both as one run.
internal sealed class SteamFirstRun : IWarmRun
{
    public const string Note = "compiling Steam's pipelines of the game first";
    private const string FailedDir = "steam-replay"; // subdirectory of the work dir
    private readonly Lock _gate = new();
    private IWarmRun _now;
    private bool _stopped;
    private bool _paused;

    // Counts the pipeline entries of the work dir's FOZ file.
    internal static long Pipelines(string workDir)
    {
        var foz = Path.Combine(workDir, VulkanPlan.WorkFile);
        return File.Exists(foz)
            ? Foz.List(foz).Count(e => Foz.IsPipeline(e.Tag))
            : 0;
    }

    // Counts WarmPasses' first item set; a scan that fails counts zero.
    private static long Skipped(string workDir)
    {
        try { return WarmPasses.ItemSets(workDir).D3D12.Count; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    public SteamFirstRun(Func<WarmOptions, IProgress<WarmProgress>?, IWarmRun> start,
        string workDir, WarmOptions options, IProgress<WarmProgress>? progress, Action<string> log)
    {
        var name = Path.Combine(workDir, VulkanPlan.WorkFile);
        // The list is built in the constructor, so a missing or unreadable FOZ throws here, not
        // inside Completion.
        var names = Foz.List(name).Where(e => Foz.IsPipeline(e.Tag)).Select(e => e.Name).ToList();
        Completion = Run();
        return;

        async Task<WarmResult> Run()
        {
            var steam = names.Count;
            WarmResult? steamResult = null;
            // A fresh first pass starts without the leftover checkpoint.
            if (options.StartAt < steam)
            {
                // The checkpoint folder is removed only when the first pass will run again; a
                // resume into the second pass keeps it.
                var dir = Path.Combine(workDir, FailedDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            try
            {
                // The first pass always restarts at 0 with Vulkan on, whatever StartAt says; when
                // StartAt is at or past the pipeline count it is skipped and its result stays
                // null.
                steamResult = options.StartAt < steam
                    ? await Phase(start(options with { Vulkan = true, StartAt = 0 },
                        progress == null ? null : new Relay(p => progress.Report(p with { Note = p.Note ?? Note }))))
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or NotSupportedException
                or System.ComponentModel.Win32Exception)
            {
                var dump = Path.Combine(workDir, "stage", "belrarex.log");
                steamResult = new WarmResult(WarmOutcome.Failed, 0, steam, 0, TimeSpan.Zero, 0, dump, ex.Message);
            }
            // A stopped first pass adds the archives of the second pass to its total.
            if (steamResult?.Outcome == WarmOutcome.Stopped)
                return steamResult with { Total = steamResult.Total + Skipped(workDir) };
            if (steamResult?.Outcome == WarmOutcome.Failed)
            {
                // A failed first pass is not the run failing: its keys are
                // written out, the rest goes on and its missing pipelines
                // count as skipped.
                log("Steam's pipelines of the game weren't compiled, the rest goes on: " + steamResult.Error);
                var dir = Path.Combine(workDir, FailedDir);
                Directory.CreateDirectory(dir);
                // Each name's key is decoded from hex and the bytes are appended back to back with
                // no separator.
                File.WriteAllBytes(Path.Combine(dir, "belrarex_failed.keys"),
                    names.SelectMany(n => Convert.FromHexString(VulkanPlan.Key(n))).ToArray());
                steamResult = steamResult with
                {
                    DriverSkipped = steamResult.DriverSkipped + Math.Max(0, steam - steamResult.Done),
                };
            }
            using (_gate.EnterScope())
            {
                // The check runs under the gate, so a Stop that comes after the first pass ends
                // can't be lost before the second pass starts.
                if (steamResult != null && _stopped) // a Stop between the passes ends the run here
                    return steamResult with { Outcome = WarmOutcome.Stopped, Done = steam, Total = steam + Skipped(workDir), Resumable = true };
            }

            // The second pass reports on top of the first pass's totals.
            var failed = steamResult?.Failed ?? 0;
            var skipped = steamResult?.DriverSkipped ?? 0;
            var invalid = steamResult?.Invalid ?? 0;
            var unsupported = steamResult?.Unsupported ?? 0;
            var steamCached = steamResult?.Cached ?? 0;
            // Only a first pass that finished with Full set leaves pipelines behind; they are
            // counted as not done in the second pass's progress, so progress does not count them
            // twice.
            var steamLeft = steamResult is { Outcome: WarmOutcome.Finished, Full: not null }
                ? Math.Max(0, steam - steamResult.Done) : 0;
            // StartAt counts the first pass's pipelines before the second pass's items, so a
            // resume past the first pass subtracts them; for 40 pipelines and StartAt 55 the
            // second pass starts at 15.
            var translations = Math.Max(0, options.StartAt - steam);
            var result = await Phase(start(options with { StartAt = translations },
                progress == null ? null : new Relay(p => progress.Report(p with { Done = p.Done + steam - steamLeft,
                    Total = p.Total + steam, Failed = p.Failed + failed, DriverSkipped = p.DriverSkipped + skipped,
                    Invalid = p.Invalid + invalid, Unsupported = p.Unsupported + unsupported }))));
            // When the second pass reports a full scan but its total equals the StartAt it was
            // given, the total is taken from WarmPasses' first item set, never below that StartAt.
            var total = result is { Full: not null } && result.Total == translations
                ? Math.Max(translations, Skipped(workDir)) : result.Total;
            return result with
            {
                Done = result.Done + steam,
                DiedAt = result.DiedAt + steam,
                Total = total + steam,
                Failed = result.Failed + failed,
                DriverSkipped = result.DriverSkipped + skipped,
                Invalid = result.Invalid + invalid,
                Unsupported = result.Unsupported + unsupported,
                Cached = result.Cached + steamCached,
                Elapsed = result.Elapsed + (steamResult?.Elapsed ?? default),
                CacheGrowthBytes = result.CacheGrowthBytes + (steamResult?.CacheGrowthBytes ?? 0),
                CacheKeysAdded = steamResult?.CacheKeysAdded is { } sk
                    ? [.. sk, .. result.CacheKeysAdded ?? []]
                    : result.CacheKeysAdded,
                Full = result.Full ?? steamResult?.Full,
                SteamLeft = steamLeft,
            };
        }
    }

    public Task<WarmResult> Completion { get; }

    // Every state change goes through the gate, so Pause/Resume/Stop always
    // reach the pass that is running.
    private Task<WarmResult> Phase(IWarmRun run)
    {
        using (_gate.EnterScope())
        {
            // The pass is set and handed any earlier Stop or Pause under one lock, so a call can't
            // land between the two steps and be missed.
            _now = run;
            if (_stopped)
                run.Stop();
            else if (_paused)
                run.Pause();
            return run.Completion;
        }
    }

    public void Pause()
    {
        using var _ = _gate.EnterScope();
        _paused = true;
        _now?.Pause();
    }

    public void Resume()
    {
        using var _ = _gate.EnterScope();
        _paused = false;
        _now?.Resume();
    }

    public void Stop()
    {
        using var _ = _gate.EnterScope();
        _stopped = true;
        _now?.Stop();
    }

    private sealed class Relay(Action<WarmProgress> report) : IProgress<WarmProgress>
    {
        public void Report(WarmProgress value) => report(value);
    }
}

// A run that has already finished with the given result.
internal sealed class FullRun(WarmResult result) : IWarmRun
{
    /// <summary>
    /// Pause, Resume and Stop do nothing because Completion has already finished.
    /// </summary>
    public Task<WarmResult> Completion { get; } = Task.FromResult(result);
    public void Pause() { }
    public void Resume() { }
    public void Stop() { }
}
