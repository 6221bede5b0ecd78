/*
 * Keeps the machine awake while the core compiles. Queue events and a one-second timer run one
 * locked check that calls the hold callback only when the state flips, and disposal sets the done
 * flag first so its final check releases any hold.
 */
using BelraRex.Core;
using static BelraRex.Ui.Models.Host;

namespace BelraRex.Ui.Models;

/// <summary>Holds the machine awake while the core is compiling, checked on every
/// queue change and once a second.</summary>
public sealed class AwakeGuard : IDisposable
{
    private readonly IBelraRex _core;
    private readonly Action<bool> _hold;
    private readonly Timer _poll;
    private readonly Lock _gate = new();
    private bool _held, _disposed;

    public AwakeGuard(IBelraRex core, Action<bool> hold)
    {
        _core = core;
        _hold = hold;
        core.QueueChanged += OnQueue;
        _poll = new Timer(_ => Update(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Update();
    }

    private void OnQueue(QueueItem _) => Update();

    private void Update()
    {
        using var _lock = _gate.EnterScope();
        var held = !_disposed && _core.Compiling;
        if (held == _held) return;
        _held = held;
        // A throwing callback is ignored, and _held already keeps the new state.
        try { _hold(held); } catch { }
    }

    public void Dispose()
    {
        using (_gate.EnterScope()) _disposed = true;
        _core.QueueChanged -= OnQueue;
        _poll.Dispose();
        Update();
    }
}
