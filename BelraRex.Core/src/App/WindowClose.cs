namespace BelraRex.Core.App;

/// <summary>
/// What the window's close button does, decided once for both front ends
/// from Settings.CloseQuits.
/// </summary>
public static class WindowClose
{
    /// <summary>
    /// The action for one close: quit when the close button quits and no quit
    /// is already under way; otherwise close when there is no tray icon and
    /// no quit under way, and hide in every other case.
    /// </summary>
    /// <param name="s">The settings holding the close button's choice.</param>
    /// <param name="quitting">Whether quitting is already in hand.</param>
    /// <param name="trayAdded">Whether a tray icon to work from exists.</param>
    public static CloseAction Of(Settings s, bool quitting, bool trayAdded)
    {
        // A quit under way always gives Hide, whatever the setting. Otherwise, without a tray icon
        // the window closes instead of hiding.
        if (!s.CloseQuits || quitting)
        {
            return !trayAdded && !quitting
                ? CloseAction.Close : CloseAction.Hide;
        }

        return CloseAction.Quit;
    }
}
