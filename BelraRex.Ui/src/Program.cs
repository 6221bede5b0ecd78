using Avalonia;
using System;
using System.Linq;
using System.Threading.Tasks;
using BelraRex.Core.App;
using BelraRex.Ui.Models;
using BelraRex.Ui.Platform;

namespace BelraRex.Ui;

/// <summary>The app's entry point.</summary>
internal static class Program
{
    private const bool Release = true;

    /// <summary>The instance identity this launch runs under; null for a design run, which never registers.</summary>
    public static InstanceIdentity? Identity { get; private set; }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        Format.PlainGroupSeparator();
        if (App.RunCli(args) is { } code) return code;
        if (LaunchArgs.Handled(args) is { } launched) return launched;

        Host.Platform = Features.Current;
        // Strips --tray so nothing later acts on a tray the platform lacks.
        if (!Host.Platform.Tray) args = args.Where(a => a != "--tray").ToArray();

        // The next argument names the output folder. A trailing --screenshots falls back to
        // "screenshots".
        if (Array.IndexOf(args, "--screenshots") is var shots && shots >= 0) return Screenshots.Run(shots + 1 < args.Length ? args[shots + 1] : "screenshots");
        var realRun = !IsDesignRun(args);  // a design (or screenshot) run touches neither the app's data nor the OS identity
        // This block runs only when neither --fake nor --screenshots is given.
        if (realRun)
        {
            // Hooked first so failures in the update hooks and later checks still reach the crash
            // log. A non-Exception object is wrapped, keeping its text.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash(e.ExceptionObject as Exception ?? new($"{e.ExceptionObject}"));
            TaskScheduler.UnobservedTaskException += (_, e) => LogCrash(e.Exception);
            // Velopack's hooks belong early in Main, since an install or update event can end the
            // process there.
            if (Installation.ThisElsewhere == null) UpdateHooks.Hooks(Velopack.VelopackApp.Build()).Run();
            if (AppStore.RefusesLiveData())
            {
                // Nowhere to print to on a window build, so this one still uses the native box.
                if (OperatingSystem.IsWindows()) MessageBoxW(0, "This is a development build: set BELRAREX_DATA_DIR to a test folder, or BELRAREX_ALLOW_LIVE_DATA=1 to use your real data.", "BelraRex", 0x10);
                else Console.Error.WriteLine("This is a development build: set BELRAREX_DATA_DIR to a test folder, or BELRAREX_ALLOW_LIVE_DATA=1 to use your real data.");
                return 1;
            }
            // Matches exactly two arguments, and runs before the sign-in and instance checks.
            if (args is ["--offline-cleanup", var token]) return Core.App.BelraRex.RunOfflineCleanup(new(AppStore.DefaultDir), token, null, Environment.ProcessPath);
            if (SignInStart.Quits(args, AlphaGate.Needed(AppVersion.Current), () => AlphaGate.Passed(AppStore.DefaultDir))) return 0;
            if (InstanceIdentity.RefusesStart(release: Release, AppStore.Moved, Installed, args)) return 0; // nothing on screen yet
            Identity = InstanceIdentity.For(release: Release, AppStore.Moved, AppStore.DefaultDir);
        }

        try
        {
            if (realRun)
            {
                // Identity was set above under the same condition.
                Notifications.UseIdentity(Identity!);
                // Only success ends startup; a plain relaunch gets the running window instead.
                if (SingleInstance.RedirectedToRunning(Identity!, args.Any(a => a.StartsWith(InstanceIdentity.ToastRelaunchArg, StringComparison.Ordinal)))) return 0;
            }
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e) when (realRun && !App.Started) { if (StartFailed(e)) throw; return 1; }
        return 0;
    }

    /// <summary>
    /// If Updater.Installed throws, the app counts as not installed.
    /// </summary>
    private static bool Installed() { try { return Updater.Installed; } catch (Exception) { return false; } }

    // --fake and --screenshots are the headless design runs; anything else touches the system.
    public static bool IsDesignRun(string[] args) => args.Any(a => a is "--fake" or "--screenshots");

    private static void LogCrash(Exception e) => CrashLog.Write(AppStore.DefaultDir, e);

    /// <summary>
    /// BelraRex's start failed: there was no window for Avalonia to report in, so tell
    /// the user some other way and leave a crash log behind.
    /// </summary>
    private static bool StartFailed(Exception e)
    {
        var writable = CrashLog.Write(AppStore.DefaultDir, e);
        if (OperatingSystem.IsWindows())
        {
            MessageBoxW(0, "BelraRex couldn't start. Details are in " + System.IO.Path.Combine(AppStore.DefaultDir, "crash.log"), "BelraRex", 0x10);
            return true;
        }
        var failure = StartFailure.Of(e, AppStore.DefaultDir, writable);
        Console.Error.WriteLine(failure.Text);
        StartFailedWindow.Show(failure);
        return false;
    }

    public static AppBuilder BuildAvaloniaApp() => App.WithSelawik(AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace());
}
