namespace BelraRex.Ui.Pages;

/// <summary>
/// A page the host notifies when it becomes the active page.
/// </summary>
public interface INavigable
{
    /// <summary>
    /// Called on each activation; arg may be null when nothing is passed.
    /// </summary>
    void NavigatedTo(object? arg);
}
