namespace BelraRex.Core;

/// <summary>
/// Maps the driver-update settings to one of four choices and back.
/// <c>Off</c> carries no <c>DriverRightAway</c>.
/// </summary>
public static class DriverUpdateChoice
{
    /// <summary>The choice for the given settings: Ask, when idle, when idle right away, off.</summary>
    public static int Of(Settings s)
    {
        // Ask maps to 0 whatever DriverRightAway holds, so that flag is ignored there.
        if (s.OnDriverUpdate == DriverUpdateMode.Ask) return 0;
        // Any mode other than Ask or WhenIdle, including Off, becomes choice 3; With maps 3 back
        // to Off, so such a mode does not survive a round trip.
        if (s.OnDriverUpdate != DriverUpdateMode.WhenIdle) return 3;
        return s.DriverRightAway ? 2 : 1;
    }

    /// <summary>
    /// Back from the choice to the two settings.
    /// </summary>
    public static Settings With(Settings s, int choice) => choice switch
    {
        0 => s with { OnDriverUpdate = DriverUpdateMode.Ask,      DriverRightAway = false },
        1 => s with { OnDriverUpdate = DriverUpdateMode.WhenIdle, DriverRightAway = false },
        2 => s with { OnDriverUpdate = DriverUpdateMode.WhenIdle, DriverRightAway = true  },
        _ => s with { OnDriverUpdate = DriverUpdateMode.Off,      DriverRightAway = false },
    };
}
