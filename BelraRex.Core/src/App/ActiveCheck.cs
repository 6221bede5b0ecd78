namespace BelraRex.Core.App;

/// <summary>
/// The anonymous daily check, that an install is active: off until turned on, asked once after the
/// welcome, as <see cref="Diagnostics"/> is.
/// </summary>
public static class ActiveCheck
{
    public static bool Asks(Settings s) => s.WelcomeSeen && !s.ActiveCheckAsked && !s.ActiveCheck;
    public static Settings Answered(Settings s, bool on) => s with { ActiveCheckAsked = true, ActiveCheck = on };
}
