using System.Runtime.InteropServices;

namespace BelraRex.Ui.Platform;

static class Sound
{
    // Windows constant for the Asterisk system sound.
    private const uint MB_ICONASTERISK = 0x40;

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);

    /// <summary>
    /// Plays the user's Asterisk sound. The result is ignored.
    /// </summary>
    public static void Information()
    {
        // Off Windows there is no system sound to play.
        if (OperatingSystem.IsWindows()) MessageBeep(MB_ICONASTERISK);
    }
}
