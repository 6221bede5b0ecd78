using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelraRex.Core;

namespace BelraRex.Ui.Models;

/// Keeps a compile from being cut off by the machine. While one runs this holds a shutdown lock, so the
/// machine waits up to the longest the OS allows until it stops. When it's told to shut down or to sleep,
/// the compile is stopped at once, and the lock is let go once it has stopped -- or once the OS's longest
/// delay has run out.
///
/// Shutting down: everything is stopped, and nothing is put back afterwards.
///
/// Sleeping: the queue is stopped, and what it cut off goes on when the machine wakes -- the queue if it
/// was running, otherwise the stopped item on its own, as long as it is still waiting as the stop left it.
public sealed class ShutdownGuard : IDisposable
{
    /// The reason given with the lock -- what the system shows for it.
    public const string Why = "Stopping the compile so the graphics driver can save its shader cache";

    /// <summary>
    /// How often a held lock checks whether the compile has ended without a queue event saying so.
    /// </summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Wait is the item whose stop must finish first; Item is what to put back alone; Queue
    /// restarts the whole queue.
    /// </summary>
    private sealed record Resume(string? Wait, string? Item, bool Queue);

    private readonly IBelraRex _core;
    private readonly IShutdownLock _bus;
    private readonly Action<string>? _log;
    private readonly Lock _gate = new();

    /// Only one thing may change what compiles at a time -- a stop for the machine, and the resume after
    /// it: a resume that went between a stop and its second part would be cut off by the same machine.
    private readonly Lock _turn = new();
    private IDisposable? _held;
    private bool _taking;
    private bool _refused;        // the OS said no -- don't ask again while this compile runs

    /// The machine is shutting down or about to sleep: a compile that starts now is stopped as well.
    private bool _preparing;
    private bool _shutdown;
    private bool _quitting;      // the app itself quits -- nothing carries on
    private bool _disposed;

    /// What the shutdown asked for has been asked for: this compile has nothing more of its own to do, and
    /// a compile that starts later is its own business.
    private bool _letGo;

    /// The stop being asked for, so a release or a second stop that belongs to an earlier preparation
    /// isn't given again when another one comes after it.
    private int _prepares;

    /// The item whose compile has been stopped for the current preparation, or `null` when nothing was
    /// compiling.
    private string? _stopped;

    /// What to do once the machine has actually come back.
    private Resume? _resume;

    public ShutdownGuard(IBelraRex core, IShutdownLock bus, Action<string>? log = null)
    {
        _core = core;
        _bus = bus;
        _log = log;
        core.QueueChanged += OnQueue;
        bus.PrepareForShutdown += OnShutdown;
        bus.PrepareForSleep += OnSleep;
        Update();
    }

    public bool Held
    {
        get
        {
            lock (_gate) return _held != null;
        }
    }

    private void OnQueue(QueueItem? _) => Update();

    private void OnShutdown(bool start) => Prepare(start, shutdown: true);

    private void OnSleep(bool start) => Prepare(start, shutdown: false);

    /// <summary>
    /// Decides under the gate and acts outside it, so disposing a lock, taking one or stopping
    /// never runs while the gate is held.
    /// </summary>
    private void Update()
    {
        IDisposable? release = null;
        bool take = false;
        int? prepare = null;
        lock (_gate)
        {
            if (_disposed) return;

            // While preparing, no lock is taken or released here; a compile that starts now is
            // stopped instead.
            if (_preparing)
            {
                // The machine is about to go down -- whatever the queue is doing, stop it before the lock
                // window runs out.
                prepare = _prepares;
            }
            else if (!_core.Compiling)
            {
                release = _held;
                _held = null;
                // A refusal lasts only for one compile: once idle, the next compile asks again.
                _refused = false;
            }
            else if (_held == null && !_taking && !_refused)
            {
                // Marking _taking before the await keeps a second event from asking for a second
                // lock.
                _taking = take = true;
            }
        }
        release?.Dispose();
        if (take) _ = TakeAsync();
        if (prepare is { } wait) StopNew(wait);
    }

    /// Stops a compile that began while the machine is being taken away -- under the turn, so nothing can
    /// start in between. An item already stopped for this preparation isn't stopped a second time.
    private void StopNew(int prepare)
    {
        using var turn = _turn.EnterScope();
        bool stop;
        lock (_gate)
        {
            if (_disposed || !_preparing || prepare != _prepares) return;

            var running = _core.Compiling ? QuitFlow.Running(_core) : null;
            // Also true when both are null, so an idle machine with nothing stopped does nothing.
            if (running?.GameId == _stopped) return;

            _stopped = running?.GameId;
            if (running == null) return;           // nothing compiling

            // Each new stop moves the plan's Wait to the newest item, so the resume waits for that
            // stop.
            _resume = Planned(running, _core.QueueRunning);
            stop = _shutdown;
        }
        Stop(stop);
    }

    /// What would be resumed once the machine has come back -- an earlier plan is kept, waiting on the
    /// item whose compile was stopped now.
    private Resume? Planned(QueueItem? running, bool queue)
    {
        if (_shutdown || _quitting) return null;  // there is no coming back

        var earlier = _resume;
        // An existing plan keeps what it resumes; only what it waits on changes.
        return earlier == null ? Plan(running, queue)
                               : earlier with { Wait = running?.GameId ?? earlier.Wait };
    }

    /// What would be resumed: the queue if it was running, and the item on its own otherwise -- unless
    /// nothing was compiling or the item was only being checked, when only a running queue goes on.
    private static Resume? Plan(QueueItem? running, bool queue)
    {
        // A plan check is not worth resuming on its own; only a running queue restarts.
        if (running == null || running.PlanCheck)
            return queue ? new Resume(running?.GameId, null, Queue: true) : null;

        return new Resume(running.GameId, running.GameId, queue);
    }

    private void Stop(bool shutdown)
    {
        _log?.Invoke(shutdown
            ? "the system is shutting down: stopping the compile"
            : "the system is going to sleep: stopping the compile");

        if (shutdown) QuitFlow.StopAll(_core);
        else _core.StopQueue();
    }

    /// Asks for the lock, and keeps it while one is being compiled. Denied once, it is not asked for
    /// again in the middle of the compile.
    private async Task TakeAsync()
    {
        IDisposable? got = null;
        try { got = await _bus.TakeAsync(Why).ConfigureAwait(false); }
        catch (Exception e) { _log?.Invoke("no shutdown lock while compiling: " + e.Message); }

        IDisposable? recheck = null;
        lock (_gate)
        {
            _taking = false;
            // A null lock also counts as refused, so a failed request isn't repeated during this
            // compile.
            if (got == null) _refused = true;
            else if (_core.Compiling && !_disposed && !(_preparing && _letGo))
            {
                _held = recheck = got;
                got = null;
            }
        }
        got?.Dispose();                          // and a lock taken when there's nothing to hold it for
        if (recheck != null) await RecheckAsync(recheck).ConfigureAwait(false);
    }

    /// Reads whether a compile is running once a second, while this lock is the one held, and gives the
    /// lock up the moment there isn't one.
    private async Task RecheckAsync(IDisposable held)
    {
        while (true)
        {
            await Task.Delay(Recheck).ConfigureAwait(false);
            // A different lock, or none, means this loop's lock is no longer current, so it ends.
            lock (_gate) { if (!ReferenceEquals(_held, held)) return; }
            if (!_core.Compiling) Update();      // gives the lock up
        }
    }

    /// While the machine is being taken away (or is sleeping): the compile is stopped and the lock is
    /// given up once it has. When the machine comes back, what was planned goes on. The stopping is done
    /// under the turn, so it doesn't overlap with a resume that's under way.
    private void Prepare(bool start, bool shutdown)
    {
        if (!start)
        {
            bool resume;
            lock (_gate)
            {
                // Read before clearing _preparing, since Pending returns nothing while preparing.
                resume = _resume != null;
                _preparing = false;
            }
            // Lets the lock state catch up with the compile now that preparation is over.
            Update();
            if (resume) _ = ResumeAsync();
            return;
        }

        using var turn = _turn.EnterScope();
        bool stop;
        int wait;
        lock (_gate)
        {
            if (_disposed) return;

            _preparing = true;
            _shutdown = shutdown;
            _letGo = false;
            // Each preparation gets a new number; an older release or StopNew seeing another
            // number does nothing.
            wait = ++_prepares;

            var compiling = _core.Compiling;
            var queue = _core.QueueRunning;
            var running = compiling ? QuitFlow.Running(_core) : null;
            _stopped = running?.GameId;
            _resume = Planned(running, queue);
            stop = compiling || queue;
        }

        if (stop) Stop(shutdown);            // nothing to stop on an already-idle machine
        // Not awaited: the stop runs while the event handler returns.
        _ = ReleaseWhenStoppedAsync(wait);
    }

    /// Gives the machine its lock once the compile has stopped -- or, if the stop doesn't come in time,
    /// once the system's longest delay runs out.
    private async Task ReleaseWhenStoppedAsync(int prepare)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (_core.Compiling && clock.Elapsed < _bus.MaxDelay) await Task.Delay(100).ConfigureAwait(false);

        IDisposable? release = null;
        lock (_gate)
        {
            // A wake or newer preparation since then means this release is no longer the one to
            // give.
            if (_preparing && prepare == _prepares)
            {
                release = _held;
                _held = null;
                _letGo = true;
            }
        }
        release?.Dispose();
    }

    /// Whether the stop being waited for is still under way -- the same compile still compiling, or a
    /// compile still running that the queue doesn't name.
    private bool Stopping(string? game)
    {
        if (!_core.Compiling) return false;

        var running = QuitFlow.Running(_core);
        // A compile the queue doesn't name counts as still stopping, so a resume waits it out.
        return running == null || running.GameId == game;
    }

    /// Goes on with what the stop cut off, once that stop has finished. Asked again every quarter second
    /// while it hasn't; a new preparation or a quit takes the plan away.
    private async Task ResumeAsync()
    {
        while (true)
        {
            // lock on a Lock enters the same scope as EnterScope, so this excludes Prepare,
            // StopNew and Quit.
            lock (_turn)
            {
                Resume? more;
                lock (_gate) more = Pending();
                if (more == null) return;

                if (!Stopping(more.Wait)) { GoOn(more); return; }
            }
            await Task.Delay(250).ConfigureAwait(false);   // not while holding the turn
        }
    }

    /// Puts the stopped compile back -- unless something else has started in the meantime, or the item
    /// is no longer waiting as the stop left it.
    private void GoOn(Resume r)
    {
        // Cleared first, so the plan runs at most once even if nothing ends up resumed.
        lock (_gate) _resume = null;

        // Anything started by the user after waking wins over the plan.
        if (QuitFlow.Running(_core) != null || _core.QueueRunning) return;

        if (r.Item != null && !_core.Queue.Any(q => q.GameId == r.Item && q.Stage == QueueStage.Stopped))
            return;

        _log?.Invoke("the system woke: the compile goes on");
        if (r.Queue)
        {
            _core.StartQueue();
        }
        else if (r.Item != null)
        {
            _core.EnqueueWhenIdle(r.Item);
        }
    }

    private Resume? Pending() => _disposed || _preparing ? null : _resume;

    /// The process is quitting for real: nothing is resumed after it. Done under the turn, so it never
    /// runs while a resume is being decided.
    public void Quit()
    {
        using var turn = _turn.EnterScope();
        lock (_gate)
        {
            _quitting = true;
            _resume = null;
        }
    }

    public void Dispose()
    {
        IDisposable? release;
        lock (_gate)
        {
            release = _held;
            // Set before unsubscribing, so events already under way see it and return.
            _disposed = true;
            _held = null;
        }
        _core.QueueChanged -= OnQueue;
        _bus.PrepareForShutdown -= OnShutdown;
        _bus.PrepareForSleep -= OnSleep;
        release?.Dispose();
    }
}
