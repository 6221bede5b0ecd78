using System.IO;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

namespace BelraRex.Ui;

/// <summary>
/// <c>--screenshots [dir]</c>: draws the window's pages over the design core, without a display,
/// into PNG files, and exits.
/// </summary>
internal static class Screenshots
{
    public static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        App.WithSelawik(AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })).SetupWithoutStarting();
        ((App)Application.Current!).Start(["--screenshots"]);
        foreach (var key in MainWindow.PageKeys)
        {
            App.Main.Navigate(key);
            // Lets the page's reads come back and lay out before it is drawn.
            for (var i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(25); }
            App.Main.CaptureRenderedFrame()?.Save(Path.Combine(dir, "main-" + key.ToLowerInvariant() + ".png"));
        }
        return 0;
    }
}
