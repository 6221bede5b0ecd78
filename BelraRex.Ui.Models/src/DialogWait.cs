using System;
using System.Threading.Tasks;

namespace BelraRex.Ui.Models;

/// At most one dialog is shown at a time: when one is already open, asking for another waits for that one
/// to close and then asks again, instead of being dropped.
public sealed class DialogWait(Action<Action> post)
{
    private readonly Action<Action> _post = post;
    /// <summary>
    /// Shared by all waiters; not thread-safe, so every call is expected on one thread.
    /// </summary>
    private TaskCompletionSource? _freed;

    /// `tryShow` starts the dialog, or returns null because one is open; when it couldn't, this waits for
    /// the open one to close and asks again.
    public async Task<T> ShowAsync<T>(Func<Task<T>?> tryShow, string what)
    {
        var waited = false;

        while (true)
        {
            var shown = tryShow();

            if (shown != null)
            {
                if (waited) Host.Log?.Report($"dialog \"{what}\" shows: the one before it closed");
                // `waited` is set only after a wait, so only a dialog that really waited is
                // reported.
                return await shown;
            }

            Host.Log?.Report($"dialog \"{what}\" waits: another dialog is open");
            // Every waiter wakes on one close; only one gets the dialog, the rest wait again on a
            // new source.
            await (_freed ??= new()).Task;
            waited = true;
        }
    }

    /// Called when a dialog closes. The waiting ones are woken through `post`, so they ask again only
    /// after the close has finished.
    public void Closed()
    {
        var freed = _freed;
        if (freed == null) return;

        // Reset before posting, so a dialog closing again creates a fresh source rather than
        // completing the old one twice.
        _freed = null;
        _post(() => freed.TrySetResult());
    }
}
