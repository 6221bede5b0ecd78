using System;

namespace BelraRex.Ui.Models;

/// Keeps the app reachable when both of the ways into it go: the window hidden and the tray icon gone.
/// Then the window is shown again -- at once the first time the host is heard from, and otherwise only if
/// it is still so after a grace period.
public sealed class Stranded(Func<bool> trayAdded, Func<bool> visible, Func<bool> quitting, Action show,
    Action<TimeSpan, Action> after)
{
    /// How long a later change is given before it's read as stranded, so a state that is only passing
    /// through doesn't flicker the window.
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    /// <summary>
    /// False until the first HostChanged, which is the one that shows immediately.
    /// </summary>
    private bool _known;

    public static bool Of(bool trayAdded, bool visible, bool quitting) => !trayAdded && !visible && !quitting;

    private bool Now => Of(trayAdded(), visible(), quitting());

    public void HostChanged()
    {
        var first = !_known;
        // Set before the check, so only the very first call counts as first, stranded or not.
        _known = true;
        if (!Now) return;

        if (first)
        {
            show();
            return;
        }

        // Rechecked when the grace ends, so a state that recovered within it shows nothing.
        after(Grace, () =>
        {
            if (Now) show();
        });
    }
}
