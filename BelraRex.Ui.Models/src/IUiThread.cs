namespace BelraRex.Ui.Models;

/// <summary>The host's UI thread, as the view-models see it.</summary>
public interface IUiThread
{
    /// <summary>Queues the action to run on the UI thread; false when the thread won't take it.</summary>
    bool TryEnqueue(Action run);
}
