using Velopack;

namespace BelraRex.Core.App;

/// <summary>What the app does when Velopack installs, updates or removes it.</summary>
public static class UpdateHooks
{
    /// <summary>
    /// Adds the hooks to Velopack's start. Removing the app takes its sign-in start entry and its
    /// toast registration with it, as far as they start this exe. Velopack runs these hooks on
    /// Windows only.
    /// </summary>
    public static VelopackApp Hooks(VelopackApp app) => app.OnBeforeUninstallFastCallback(_ =>
    {
        if (Environment.ProcessPath is not { } exe) return;
        try { WindowsStartup.Set(false, exe, WindowsStartup.ReadRegistry, WindowsStartup.WriteRegistry); }
        catch (Exception) { }
        ToastRegistration.Remove(ToastActivator.VelopackAumid, exe, ToastRegistration.ReadRegistry,
            ToastRegistration.DeleteRegistry, File.Delete, _ => { });
    });
}
