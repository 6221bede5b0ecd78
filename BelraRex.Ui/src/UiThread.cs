using Avalonia.Threading;
using BelraRex.Ui.Models;

namespace BelraRex.Ui;

/// <summary>将工作队列的唤醒调度到 Avalonia 的 UI 线程。</summary>
internal sealed class UiThread : IUiThread
{
    /// <inheritdoc />
    public bool TryEnqueue(Action run)
    {
        // Post only queues the action and cannot report refusal, so this always returns true.
        Dispatcher.UIThread.Post(run);
        return true;
    }
}
