using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Platform;

using Core = BelraRex.Core.App;

/// <summary>Windows toasts through the Windows App SDK.</summary>
static class Notifications {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    // Set when this process runs under its own identity; its toasts then carry its folder.
    static string? testAumid, testFolder;

    public static bool Available { get; private set; }

    /// <summary>Why Available went false - null while it is true or nothing has been tried yet.</summary>
    public static string? Error { get; private set; }

    /// <summary>Becomes the notification identity for this process, so a second folder's toasts are its own
    /// rather than SCS Killer's. Set before anything shows one.</summary>
    public static void UseIdentity(InstanceIdentity identity) {
        // Off Windows there is no AUMID to take.
        if (identity.Aumid is not { } id || !OperatingSystem.IsWindows()) return;
        Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(id));
        (testAumid, testFolder) = (id, identity.Folder);
    }

    /// <summary>Registers the notification activator and reports whether toasting is available.</summary>
    public static bool Register(Action<IDictionary<string, string>> invoked) {
        try {
            // The handler is attached before Register so an activation that launched the process
            // is not missed.
            AppNotificationManager.Default.NotificationInvoked += (_, a) => invoked(a.Arguments);
            AppNotificationManager.Default.Register();
            RepairActivator();
            // Available turns true only after Register succeeds; until then Show does nothing.
            return Available = true;
        }
        catch (Exception ex) { Error = ex.Message; return false; }
    }

    static void RepairActivator() {
        // Only an installed, non-portable build owns the activator registration.
        try {
            // Skipped under a test identity, so a second folder never rewrites the installed
            // build's activator.
            if (testAumid is null && Core.Updater.Installed && !Core.AppStore.IsPortable && Environment.ProcessPath is { } exe) {
                using var root = Registry.CurrentUser.OpenSubKey(@"Software\Classes");
                if (root is not null) Core.ToastActivator.Repair(root, ["velopack.BelraRex.App"], exe);
            }
        }
        catch (Exception) { }
    }

    public static void Unregister() {
        // Only a process running under its own identity unregisters, leaving the installed build's
        // registration alone.
        if (!Available || testAumid is null) return;
        try { AppNotificationManager.Default.UnregisterAll(); } catch (Exception) { }
    }

    public static void Show(Toast t) {
        // Silently dropped while toasting is unavailable.
        if (Available) AppNotificationManager.Default.Show(Build(t));
    }

    public static void Driver(IReadOnlyList<BelraRex.Core.GameState> stale) => Show(Toasts.Driver(Host.Core, stale));
    public static void NewShaders(IReadOnlyList<BelraRex.Core.GameState> games, bool compiling) => Show(Toasts.NewShaders(games, compiling));
    public static void TrayNotice() => Show(Toasts.TrayNotice);
    public static void Hint(string title, string text) => Show(Toasts.Hint(title, text));

    /// <summary>Sample toasts with their file names, as XML payloads.</summary>
    public static IEnumerable<(string File, string Xml)> Samples(BelraRex.Core.IBelraRex core) {
        // Take(1) yields an empty list when there are no games, though the later samples index
        // Games[0] directly.
        var one = core.Games.Take(1).ToList();
        return [
            ("toast.xml", Build(Toasts.Driver(core, one)).Payload),
            ("toast-new-shaders.xml", Build(Toasts.NewShaders([core.Games[0] with { RecordedSinceWarm = 42 }], false)).Payload),
            ("toast-new-shaders-games.xml", Build(Toasts.NewShaders(core.Games.Take(3).ToList(), false)).Payload),
            ("toast-new-shaders-compiling.xml", Build(Toasts.NewShaders([core.Games[0] with { RecordedSinceWarm = 42 }], true)).Payload),
            ("toast-news.xml", Build(Toasts.News(Core.NewsState.Sample)).Payload),
            ("toast-news-more.xml", Build(Toasts.NewsMore(4)).Payload),
            ("toast-compiled-later.xml", Build(Toasts.Ended(core.Games[0].Game.Id, Core.BelraRex.CompiledNotice(core.Games[0].Game.Name))).Payload),
            ("toast-started-during-fold.xml", Build(Toasts.Ended(core.Games[0].Game.Id, Core.BelraRex.StartedNotice(core.Games[0].Game.Name))).Payload)
        ];
    }

    static AppNotification Build(Toast t) {
        var b = new AppNotificationBuilder();
        foreach (var (k, v) in With(t.Args)) b.AddArgument(k, v);
        b.AddText(t.Title).AddText(t.Text);
        foreach (var button in t.Buttons) {
            var alt = new AppNotificationButton(button.Label);
            foreach (var (k, v) in With(button.Args)) alt.AddArgument(k, v);
            b.AddButton(alt);
        }
        var note = b.BuildNotification();
        // Expiration is absolute, so the lifetime is counted from when the toast is built.
        if (t.Lifetime is { } lifetime) note.Expiration = DateTimeOffset.Now + lifetime;
        return note;
    }

    internal static IEnumerable<KeyValuePair<string, string>> With(IEnumerable<KeyValuePair<string, string>> args)
        => testFolder is null ? args : args.Append(new("folder", testFolder));
}
