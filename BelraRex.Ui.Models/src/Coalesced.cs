using System.Threading;
using static BelraRex.Ui.Models.Host;

namespace BelraRex.Ui.Models;

/// <summary>Collapses a burst of events into one run on the UI thread: the first
/// request queues it, the rest are absorbed until it goes.</summary>
public sealed class Coalesced(IUiThread ui, Action run)
{
    private int pending;

    /// <summary>Queues one run unless one is already waiting; if the UI thread won't
    /// take it, the next request tries again.</summary>
    public void Request()
    {
        // Only the request that flips 0 to 1 enqueues; pending is cleared before run so events
        // during run queue another.
        if (Interlocked.Exchange(ref pending, 1) == 0
            && !ui.TryEnqueue(() => { Volatile.Write(ref pending, 0); run(); }))
            Volatile.Write(ref pending, 0);
    }
}

/// <summary>Reads sequentially off the UI thread and hands each answer on.
/// A request during a read asks for one more read after it, so several arriving
/// together cost one read.</summary>
public sealed class BackgroundRead<T>(string name, Func<T> read, Action<T> apply)
{
    /// <summary>
    /// Not locked: Request is meant to be called from the UI thread, where the awaits resume.
    /// </summary>
    private bool busy, again;

    // The last failure logged, so a steady failure is logged only once.
    private string? failed;

    public async void Request()
    {
        if (busy) { again = true; return; }
        busy = true;
        try
        {
            do
            {
                again = false;
                T result;
                try { result = await Task.Run(read); }
                catch (OperationCanceledException) { continue; }
                catch (Exception e)
                {
                    if (e.Message != failed) Log?.Report(name + " read failed: " + e.Message);
                    failed = e.Message;
                    continue;
                }
                // A success clears the last failure, so a later repeat of it is logged again.
                failed = null;
                apply(result);
            } while (again);
        }
        finally { busy = false; }
    }
}
