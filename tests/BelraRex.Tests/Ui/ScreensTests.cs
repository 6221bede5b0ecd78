using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelraRex.Ui;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Ui;

public sealed class ScreensTests
{
    private static SettingsPage OpenSettings()
    {
        ((UiApp)Application.Current!).Start(["--fake"]);
        UiApp.Main.Navigate("Settings");
        Headless.Until(() => UiApp.Main.Current is SettingsPage { IsLoaded: true });
        return (SettingsPage)UiApp.Main.Current!;
    }

    private static void Click(Control within, string label) => within.GetVisualDescendants().OfType<Button>()
        .First(b => b.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void TheSettingsPageWritesATickedSettingAndRunsAConfirmedAction()
    {
        var page = OpenSettings();
        page.FindControl<CheckBox>("CompactUiBox")!.IsChecked = true;
        Assert.True(Host.Core.Settings.CompactUi);

        // Remove recorders asks first; its Remove runs it, and the page says what it did.
        Click(page, "Remove recorders");
        Headless.Until(() => UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Any());
        Click(UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Single(), "Remove");
        Headless.Until(() => page.Vm.HasStatus);
        Assert.Equal("The recorders are removed.", page.Vm.Status);
    }

    [AvaloniaFact]
    public void TheReportWindowShowsTheDesignCoresBeforeAndAfterAndItsCardSavesAsPng()
    {
        using var home = new TempHome();
        ((UiApp)Application.Current!).Start(["--fake"]);
        var game = Host.Core.Games[0];
        var open = ReportWindow.OpenAsync(game.Game.Id);
        Headless.Until(() => open.IsCompleted);
        var window = open.Result!;
        Assert.Contains(game.Game.Name, window.Title);

        var file = Path.Combine(home.Root, "card.png");
        using (var card = window.CardImage()) card.Save(file);
        using var png = new Avalonia.Media.Imaging.Bitmap(file);
        Assert.Equal(new PixelSize(1200, 675), png.PixelSize);
        window.Close();
    }

    [Fact]
    public void ScreenshotsWritesEveryWindowPageAndDialogAndExits0()
    {
        using var home = new TempHome();
        var dir = Path.Combine(home.Root, "shots");
        using var run = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "BelraRex.exe" : "BelraRex"),
            ["--screenshots", dir]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Assert.True(run.WaitForExit(120_000));
        Assert.Equal(0, run.ExitCode);
        Assert.Subset(Directory.GetFiles(dir).Select(Path.GetFileName).ToHashSet(),
            new HashSet<string?> { "main-cache.png", "main-settings.png", "dialog-welcome.png", "dialog-whats-new.png", "report.png", "report-card.png", "gate.png", "start-failed.png" });
    }
}
