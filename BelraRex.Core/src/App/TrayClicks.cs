namespace BelraRex.Core.App;

/// <summary>
/// Tray icon messages to actions. A left click opens the app; the double click Windows delivers right
/// after it, or any click within the double click time, does nothing more. A right click opens the menu.
/// </summary>
public sealed class TrayClicks {
    const uint WmLButtonUp = 0x0202, WmLButtonDblClk = 0x0203, WmRButtonUp = 0x0205;

    int doubleClickMs;
    long lastOpen;

    public TrayClicks(int doubleClickMs) {
        this.doubleClickMs = doubleClickMs;
        // Half of MinValue keeps now - lastOpen from overflowing on the first click.
        lastOpen = long.MinValue / 2;
    }

    public TrayAction On(uint message, long now) {
        switch (message) {
            case WmLButtonUp or WmLButtonDblClk:
                // The window is inclusive. A suppressed click doesn't move lastOpen, so the window
                // never extends.
                if (now - lastOpen <= doubleClickMs) return TrayAction.None;
                lastOpen = now;
                return TrayAction.Open;
            case WmRButtonUp:
                return TrayAction.Menu;
            default:
                return TrayAction.None;
        }
    }
}
