using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(BelraRex.Tests.Ui.Headless))]

namespace BelraRex.Tests.Ui;

/// <summary>The app as the headless tests run it: the real App, drawn by Skia, with no display.</summary>
public static class Headless
{
    public static AppBuilder BuildAvaloniaApp() => BelraRex.Ui.App.WithSelawik(AppBuilder.Configure<BelraRex.Ui.App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }));

    /// <summary>Runs the UI thread's jobs until the condition holds, or fails after five seconds.</summary>
    public static void Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}
