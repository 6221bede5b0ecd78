using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraRex.Ui.Models;

/// What a sign-in start is: the one the autostart entry gives (`--tray`), and which pass it runs.
public static class SignInStart
{
    /// The pass a sign-in start runs.
    public enum Pass
    {
        None,
        Scan,
        ScanThenDriverCheck,
    }

    /// <summary>
    /// Any argument equal to "--tray" counts, wherever it stands.
    /// </summary>
    public static bool Is(IReadOnlyList<string> args) => args.Contains("--tray");

    /// <summary>
    /// With no "--tray" the pass is None whatever the platform; with it, non-Windows adds the
    /// driver check.
    /// </summary>
    public static Pass For(IReadOnlyList<string> args, bool windows) => !Is(args)
        ? Pass.None
        : windows ? Pass.Scan : Pass.ScanThenDriverCheck;

    /// A sign-in start quits when a gate is needed and hasn't been passed: `gatePassed` is only asked
    /// when it could matter.
    public static bool Quits(IReadOnlyList<string> args, bool gateNeeded, Func<bool> gatePassed)
        => Is(args) && gateNeeded && !gatePassed();
}
