using System.Runtime.InteropServices;
using BelraRex.Ui.Models;
using Core = BelraRex.Core.App;

namespace BelraRex.Ui.Platform;

/// <summary>Keeps the PC awake while the guard asks for it. ES_SYSTEM_REQUIRED only - the display may still turn off.</summary>
static class Session {
    /// <summary>
    /// ES_CONTINUOUS alone clears any earlier request; with ES_SYSTEM_REQUIRED it holds until
    /// changed.
    /// </summary>
    const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001;

    // SetThreadExecutionState applies per thread, so every call is made on the UI thread.
    static AwakeGuard? awake;
    /// <summary>
    /// Posted to the UI thread so setting and clearing always happen on the same thread.
    /// </summary>
    static void Keep(bool on)
    {
        // Off Windows, systemd-inhibit holds the machine awake, as for a compile from the command line.
        if (!OperatingSystem.IsWindows()) { inhibit?.Dispose(); inhibit = on ? KeepAwake.Start() : null; return; }
        Avalonia.Threading.Dispatcher.UIThread.Post(() => SetThreadExecutionState(on ? EsContinuous | EsSystemRequired : EsContinuous));
    }

    static KeepAwake? inhibit;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    public static void Watch(BelraRex.Core.IBelraRex core, Action end, Action now, Action<string> log)
        => awake = new AwakeGuard(core, Keep);

    public static void Quitting() { }
    public static void Dispose() => awake?.Dispose();
}
