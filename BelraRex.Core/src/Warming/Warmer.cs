/*
 * Starts the warming child for a work folder and turns its JSON output into progress reports and
 * one result. Warmer runs SteamFirstRun instead of a plain run when the folder holds Steam
 * pipelines and Vulkan isn't asked for. WarmRun reads the child's lines on a background task,
 * reporting each progress event, and ends on the done event or at the end of output. Pause, Resume
 * and Stop share a lock and the ended flag with the reader, so none of them touches a child after
 * reading is over. Stop kills the child, and if reading hasn't ended within StopWait the run fails
 * as stuck.
 */
using System.Diagnostics;
using System.Globalization;

namespace BelraRex.Core.Warming;

/// <summary>
/// Warms a work folder through the warming child, <c>belrarex_warm</c> beside the program. A work
/// folder that holds Steam's pipelines of a game (belrarex.foz) besides its D3D12 items warms those
/// first (<see cref="SteamFirstRun"/>).
/// </summary>
public sealed class Warmer(Action<string>? log = null) : IWarmer
{
    public const string ChildName = "belrarex_warm";

    /// <summary>Where the child is: the program's folder.</summary>
    public static string Child => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? ChildName + ".exe" : ChildName);

    /// <summary>The child this warmer starts.</summary>
    internal string Exe { get; init; } = Child;

    /// <summary>
    /// A Vulkan run never takes the Steam-first pass. SteamFirstRun gets a callback, so each of its
    /// passes starts its own WarmRun through Run.
    /// </summary>
    public IWarmRun Start(Game game, string workDir, WarmOptions options, IProgress<WarmProgress> progress) =>
        !options.Vulkan && SteamFirstRun.Pipelines(workDir) > 0
            ? new SteamFirstRun((o, p) => Run(workDir, o, p), workDir, options, progress, m => log?.Invoke(m))
            : Run(workDir, options, progress);

    private WarmRun Run(string workDir, WarmOptions options, IProgress<WarmProgress>? progress) =>
        new(WarmProcess.Start(Exe, workDir, options), workDir, options, progress);
}

/// <summary>
/// One run of the warming child: its progress lines read into <see cref="WarmProgress"/>, its done
/// event into the result. Stopping ends the child; one that hasn't ended a while later is taken
/// as stuck in the driver.
/// </summary>
internal sealed class WarmRun : IWarmRun
{
    public const string NoDone = "belrarex_warm exited without a done event";
    public const string Stuck = "the compile didn't stop cleanly (the driver may be stuck), so it was ended";

    /// <summary>How long a stopped child has to end.</summary>
    internal static TimeSpan StopWait { get; set; } = TimeSpan.FromSeconds(10);

    private readonly IWarmProcess _process;
    private readonly Lock _gate = new();
    /// <summary>
    /// Completed only by the timer that Stop starts. RunContinuationsAsynchronously keeps the
    /// awaiting Run from continuing on that timer's thread.
    /// </summary>
    private readonly TaskCompletionSource _stuck = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// _stopped is set only by Stop, and _ended once reading is over; both are read and written
    /// under _gate.
    /// </summary>
    private bool _stopped, _ended;

    public WarmRun(IWarmProcess process, string workDir, WarmOptions options, IProgress<WarmProgress>? progress)
    {
        _process = process;
        Completion = Task.Run(() => Run(workDir, options, progress));
    }

    public Task<WarmResult> Completion { get; }

    private async Task<WarmResult> Run(string workDir, WarmOptions options, IProgress<WarmProgress>? progress)
    {
        var clock = Stopwatch.StartNew();
        var dump = Path.Combine(workDir, "stage", "belrarex.log");
        var skipped = Skipped(workDir);
        WarmEvent? last = null, done = null;
        int? code = null;

        async Task Read()
        {
            while (await _process.Output.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (WarmEvent.Parse(line) is not { } e) continue;
                // Lines after the done event are not read, but the exit code is still awaited
                // below.
                if (e.Event == "done") { done = e; break; }
                if (e.Event != "progress") continue;
                last = e;
                // The whole-run rate counts only this run's items. For example, Done 1500, From
                // 500 and Seconds 100 give 10 per second. The skipped count from skipped.txt is
                // the same in every report.
                progress?.Report(new WarmProgress(e.Done, e.Total, e.Failed, skipped, e.DriverSkipped, e.Invalid,
                    e.Unsupported, e.Rate, e.Seconds > 0 ? (e.Done - e.From) / e.Seconds : 0));
            }
            code = await _process.Exited.ConfigureAwait(false);
        }

        try
        {
            var reading = Read();
            // When the stop timer wins, the run fails with Stuck at once and reports no skipped
            // items; the finally block still marks it ended and disposes the process.
            if (await Task.WhenAny(reading, _stuck.Task).ConfigureAwait(false) != reading)
                return new WarmResult(WarmOutcome.Failed, last?.Done ?? options.StartAt, last?.Total ?? 0,
                    last?.Failed ?? 0, clock.Elapsed, 0, dump, Stuck);
            await reading.ConfigureAwait(false);
        }
        finally
        {
            // Pause, Resume and Stop leave an ended child alone.
            lock (_gate) _ended = true;
            (_process as IDisposable)?.Dispose();
        }

        // A done event decides the outcome. A stopped run is resumable and has no Full. A finished
        // run sets Full to its total. Elapsed uses the child's own seconds when it gave any.
        if (done is { } d)
            return new WarmResult(d.Stopped ? WarmOutcome.Stopped : WarmOutcome.Finished, d.Done, d.Total, d.Failed,
                d.Seconds > 0 ? TimeSpan.FromSeconds(d.Seconds) : clock.Elapsed, skipped, dump, null)
            {
                DriverSkipped = d.DriverSkipped,
                Invalid = d.Invalid,
                Unsupported = d.Unsupported,
                Cached = d.Cached,
                Known = d.Known,
                Unclean = d.NoFlush,
                Crashed = d.Crashed,
                Culprits = d.Culprits,
                Full = d.Stopped ? null : d.Total,
                Resumable = d.Stopped,
            };
        bool stopped;
        lock (_gate) stopped = _stopped;
        // With no done event but a Stop, the run counts as stopped and resumable from the last
        // progress's Done, or from StartAt when no progress came.
        if (stopped)
            return new WarmResult(WarmOutcome.Stopped, last?.Done ?? options.StartAt, last?.Total ?? 0,
                last?.Failed ?? 0, clock.Elapsed, skipped, dump, null) { Resumable = true };
        // Otherwise the run failed. An unknown or zero exit code reads as NoDone. With StartAt 200
        // and no progress, both Done and DiedAt are 200.
        return new WarmResult(WarmOutcome.Failed, last?.Done ?? options.StartAt, last?.Total ?? 0, last?.Failed ?? 0,
            clock.Elapsed, 0, dump, code is null or 0 ? NoDone : $"belrarex_warm exited with code {code}")
        {
            DiedAt = last?.Done ?? options.StartAt,
        };
    }

    /// <summary>The planned items the plan files left out: skipped.txt's first number.</summary>
    private static long Skipped(string workDir)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(workDir, "skipped.txt"));
            // NumberStyles.None rejects a sign or surrounding whitespace. A token that doesn't
            // parse gives 0, and so does a missing file, whose exception is an IOException.
            return long.TryParse(text.Split(' ')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    public void Pause()
    {
        // Checked under the lock, so a stopped child or one the reader has already disposed is
        // never suspended.
        lock (_gate)
            if (!_stopped && !_ended && !_process.HasExited) _process.Suspend(true);
    }

    public void Resume()
    {
        lock (_gate)
            if (!_stopped && !_ended && !_process.HasExited) _process.Suspend(false);
    }

    public void Stop()
    {
        lock (_gate)
        {
            // A second Stop, or a Stop after the child ended, returns here, so only one timer
            // starts.
            if (_stopped || _ended || _process.HasExited) return;
            _stopped = true;
            _process.Kill();
        }
        // If reading ends before the delay, WhenAny has already returned and the timer's
        // TrySetResult has no effect.
        _ = Task.Delay(StopWait).ContinueWith(_ => _stuck.TrySetResult(), TaskScheduler.Default);
    }
}
