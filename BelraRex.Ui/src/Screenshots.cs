/*
 * Runs the app headless over the design core and writes PNGs into dir: every page and, for the
 * long pages, a shot scrolled to the end; each dialog over the main window; the report window and
 * its card image; the gate window; and the start-failure window. Save drains the UI dispatcher
 * before each capture because no message loop runs here, and Wait pumps it the same way while an
 * async open finishes. Returns 0 once all are written.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;

namespace BelraRex.Ui;

/// <summary>
/// <c>--screenshots [dir]</c>: draws the windows, the pages and the dialogs over the design core,
/// without a display, into PNG files, and exits.
/// </summary>
internal static class Screenshots
{
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        // Skia draws with headless drawing turned off, so captured frames hold rendered pixels.
        // SetupWithoutStarting leaves the loop unrun, and Start is given the screenshots flag.
        App.WithSelawik(AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })).SetupWithoutStarting();
        ((App)Application.Current!).Start(["--screenshots"]);
        void Save(Window w, string name) { Settle(); w.CaptureRenderedFrame()?.Save(Path.Combine(dir, name + ".png")); }

        foreach (var key in MainWindow.PageKeys)
        {
            App.Main.Navigate(key);
            var page = "main-" + key.ToLowerInvariant();
            Save(App.Main, page);
            // The rest of a long page, scrolled to its end.
            switch (App.Main.Current)
            {
                // The cache page is scrolled back to the top because the dialog shots are taken
                // over it next.
                case CachePage cache: cache.ScrollToEnd(); Save(App.Main, page + "-end"); cache.ScrollToTop(); break;
                case SettingsPage settings: settings.ScrollToEnd(); Save(App.Main, page + "-end"); break;
            }
        }

        // Each dialog over the main window, on its first page.
        App.Main.Navigate(MainWindow.PageKeys.First());
        var game = Host.Core.Games[0];
        foreach (var (name, dialog) in Dialogs(game))
        {
            // The dialog's result task is dropped: the dialog is shown, captured and then hidden
            // by hand.
            _ = App.Main.TryShowDialog(dialog);
            Save(App.Main, "dialog-" + name);
            dialog.Hide();
        }

        // The report card of the first game, its window and the image it saves.
        var report = Wait(ReportWindow.OpenAsync(game.Game.Id));
        if (report is not null)
        {
            Save(report, "report");
            report.ScrollToEnd();
            Save(report, "report-end");
            // The card image is disposed once it is saved.
            using (var card = report.CardImage()) card.Save(Path.Combine(dir, "report-card.png"));
            report.Close();
        }

        var gate = new GateWindow(App.Account, Path.Combine(Path.GetTempPath(), "belrarex-design"), () => { });
        gate.Show();
        Save(gate, "gate");
        gate.Close();

        var failed = new StartFailedWindow(StartFailure.Of(new InvalidOperationException("The sample failure"), AppStore.DefaultDir, true));
        failed.Show();
        Save(failed, "start-failed");
        failed.Close();
        return 0;
    }

    private static IEnumerable<(string Name, ContentDialog Dialog)> Dialogs(Core.GameState game)
    {
        yield return ("welcome", StartDialogs.Welcome(WelcomeContent.Default).Dialog);
        yield return ("active-check", StartDialogs.ActiveCheckDialog());
        yield return ("traversal", StartDialogs.TraversalDialog(true));
        yield return ("support", StartDialogs.SupportDialog());
        yield return ("old-plans", StartDialogs.OldPlansDialog((game.Game.Name, "Earlier versions of BelraRex left 1.2 GB of shader cache for this game.", true)));
        yield return ("whats-new", WhatsNewDialog.Build(new WhatsNewSection(AppVersion.Current.ToString(),
            [new("Added", true, true), new("A **Settings** page with the `cache limit` for every game."),
             new("Fixed", true, true), new("The report card follows the window's theme: [read more](https://example.com/changes).")])));
        yield return ("clear-everything", CachePage.ClearEverythingDialog(Host.Core.CacheInventory()).Dialog);
        yield return ("anti-cheat", SettingsPage.AntiCheatDetailsDialog());
        yield return ("kept-aside", new SettingsPage().ManageKeptDialog());
        yield return ("confirm", App.Confirm("Remove recorders?", new TextBlock { Text = "BelraRex removes its recorder from every game." },
            "Remove", ContentDialogButton.Close));
    }

    // Lets reads come back and layout settle before a frame is drawn.
    private static void Settle()
    {
        // Twenty rounds of 25 ms give each capture about half a second of queued work and layout.
        for (var i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(25); }
    }

    private static T Wait<T>(Task<T> task)
    {
        // The dispatcher is pumped while waiting, because blocking the UI thread on the task would
        // keep its UI-thread steps from running.
        while (!task.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        return task.GetAwaiter().GetResult();
    }
}
