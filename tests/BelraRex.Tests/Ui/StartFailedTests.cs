/*
 * Checks what a failed start leaves behind. CrashLog.Write writes the exception to crash.log in
 * the data folder and returns whether it did so. StartFailure.Of builds the window's text from
 * that result: with a log the text points at the file, and without one it gives the exception's
 * message.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BelraRex.Core.App;
using BelraRex.Ui;
using BelraRex.Ui.Models;

namespace BelraRex.Tests.Ui;

public sealed class StartFailedTests
{
    [AvaloniaFact]
    public void AFailedStartLeavesCrashLogAndAWindowPointingAtItOrSayingWhyWithoutOne()
    {
        using var home = new TempHome();
        var e = new IOException("the disk went away");
        var window = new StartFailedWindow(StartFailure.Of(e, home.Data, CrashLog.Write(home.Data, e)));
        // The window is shown so that its visual tree exists for GetVisualDescendants below.
        window.Show();

        var log = Path.Combine(home.Data, "crash.log");
        Assert.Contains("the disk went away", File.ReadAllText(log));
        Assert.Equal($"BelraRex couldn't start. Details are in {log}", window.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text);
        // Passing false stands for a log that could not be written, so the text carries the
        // exception's message itself.
        Assert.Equal("BelraRex couldn't start. the disk went away", StartFailure.Of(e, home.Data, false).Text);
        window.Close();
    }
}
