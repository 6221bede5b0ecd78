namespace BelraRex.Core.App;

/// <summary>Saved window position and size, and whether it was maximized.</summary>
public sealed record WindowBounds(int Left, int Top, int Width, int Height, bool Maximized)
{
    // SW_SHOWMAXIMIZED (3), or SW_SHOWMINIMIZED (2) when the placement flags say
    // the window restores to maximized (WPF_RESTORETOMAXIMIZED, 2).
    public static bool WasMaximized(int showCmd, int flags) =>
        showCmd == 3 || (showCmd == 2 && (flags & 2) != 0);
}
