/*
 * Headless UI tests of the settings page, the recorder removal, the report window and the
 * screenshot mode. The settings and report tests start the App with --fake over the design core.
 * The removal test starts the App with no arguments over the real core. It uses a temporary home
 * with Steam folders and redirects the static VulkanLayer.ImplicitDir into that home. The
 * screenshot test runs the built executable as a child process and checks which PNG files it
 * writes.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelraRex.Core.App;
using BelraRex.Core.Vulkan;
using BelraRex.Tests.Core;
using BelraRex.Tests.Readers;
using BelraRex.Ui;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using Kernel = BelraRex.Core.App.BelraRex;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Ui;

public sealed class ScreensTests
{
    /// <summary>
    /// Starts the design run and waits until the settings page has loaded, so its named controls
    /// and buttons can be found.
    /// </summary>
    private static SettingsPage OpenSettings()
    {
        ((UiApp)Application.Current!).Start(["--fake"]);
        UiApp.Main.Navigate("Settings");
        Headless.Until(() => UiApp.Main.Current is SettingsPage { IsLoaded: true });
        return (SettingsPage)UiApp.Main.Current!;
    }

    /// <summary>
    /// Clicks the first Button under within whose content is the label string; callers pass the
    /// dialog when the page has a button with the same label.
    /// </summary>
    private static void Click(Control within, string label) => within.GetVisualDescendants().OfType<Button>()
        .First(b => b.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void TheSettingsPageWritesATickedSettingAndRunsAConfirmedAction()
    {
        var page = OpenSettings();
        // The assertion follows straight after, without Headless.Until, so setting IsChecked must
        // write the setting synchronously.
        page.FindControl<CheckBox>("CompactUiBox")!.IsChecked = true;
        Assert.True(Host.Core.Settings.CompactUi);

        // Apply asks first; its Apply runs it, and the page says what it did.
        Click(page, "Apply");
        Headless.Until(() => UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Any());
        // The search is limited to the dialog because the page has its own Apply button.
        Click(UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Single(), "Apply");
        Headless.Until(() => page.Vm.HasStatus);
        Assert.Equal("Every game is limited to 16 GB.", page.Vm.Status);
    }

    [AvaloniaFact]
    public void TheSettingsPagesRemoveRecordersTakesEveryRecorderAndTheLogOnEntryOutThenQuits()
    {
        // HOME points into the temporary root before the core starts, so the game discovery and
        // the autostart entry below use these folders.
        using var home = new TempHome();
        // Makes two Steam games, with ids 100 and 200; the wait on the count of 2 further down
        // depends on both being found.
        MadeUpSteam.Games(home, "100", "200");
        Installs.Source2(MadeUpSteam.Folder(home, "200"));
        // Game 200 gets a boot config that asks for the -vulkan render system.
        home.Write($"{MadeUpSteam.Library}/common/G200/game/csgo/cfg/boot.vcfg", "\"DefaultRenderSystemOption\" \"-vulkan\"");
        // An autostart entry for the offline cleanup of steam_100; the test expects the removal to
        // delete it.
        var entry = home.Write(".config/autostart/belrarex-offline-steam_100.desktop", "[Desktop Entry]\nExec=\"/opt/b\" --offline-cleanup steam_100\n");
        var implicitDir = VulkanLayer.ImplicitDir;
        // ImplicitDir is static and shared, so the old value is saved and restored at the end of
        // the test.
        VulkanLayer.ImplicitDir = Path.Combine(home.Root, "implicit_layer.d");
        ((UiApp)Application.Current!).Start([]);
        // What Main sets for a start that isn't a design run.
        typeof(Program).GetProperty(nameof(Program.Identity))!.SetValue(null, InstanceIdentity.For(true, AppStore.Moved!, AppStore.DefaultDir));
        // Starting with no arguments gives the real core rather than the design one.
        var core = Assert.IsType<Kernel>(Host.Core);
        // Games are discovered after the start, so the test pumps the UI until both are listed
        // before installing recorders.
        Headless.Until(() => core.Games.Count == 2);
        core.InstallRecorder("steam:100");
        core.InstallRecorder("steam:200");
        var dll = Path.Combine(MadeUpSteam.Folder(home, "100"), "d3d12.dll");
        // The test expects a d3d12.dll in game 100's folder and at least one entry in the implicit
        // layer folder once both recorders are installed.
        Assert.True(File.Exists(dll) && Directory.EnumerateFileSystemEntries(VulkanLayer.ImplicitDir).Any());
        // The first start's welcome comes first; closed, it asks nothing more.
        Headless.Until(() => UiApp.Main.Dialogs.IsVisible);
        // Closes the welcome dialog so that the next dialog found is the removal confirmation.
        UiApp.Main.Dialogs.HideOpen();

        UiApp.Main.Navigate("Settings");
        Headless.Until(() => UiApp.Main.Current is SettingsPage { IsLoaded: true });
        Click(UiApp.Main.Current!, "Remove recorders");
        Headless.Until(() => UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Any());
        Click(UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Single(), "Remove and quit");

        // Quitting hides the window; the headless app has no desktop lifetime to shut down.
        Headless.Until(() => !UiApp.Main.IsVisible);
        // Every trace is checked: the DLL, the implicit layer entries, the autostart file and each
        // game's recorder flag.
        Assert.False(File.Exists(dll));
        Assert.Empty(Directory.EnumerateFileSystemEntries(VulkanLayer.ImplicitDir));
        Assert.False(File.Exists(entry));
        Assert.All(core.Games, g => Assert.False(g.RecorderInstalled));
        VulkanLayer.ImplicitDir = implicitDir;
    }

    [AvaloniaFact]
    public void TheReportWindowShowsTheDesignCoresBeforeAndAfterAndItsCardSavesAsPng()
    {
        using var home = new TempHome();
        ((UiApp)Application.Current!).Start(["--fake"]);
        var game = Host.Core.Games[0];
        // OpenAsync returns a task, and the test pumps UI jobs until it has completed, so reading
        // Result does not block the UI thread.
        var open = ReportWindow.OpenAsync(game.Game.Id);
        Headless.Until(() => open.IsCompleted);
        var window = open.Result!;
        Assert.Contains(game.Game.Name, window.Title);

        var file = Path.Combine(home.Root, "card.png");
        // The card image is disposed once it has been saved, and the saved file is then read back
        // as a bitmap.
        using (var card = window.CardImage()) card.Save(file);
        using var png = new Avalonia.Media.Imaging.Bitmap(file);
        // The card must be exactly 1200 by 675 pixels, which is a 16:9 frame (675 × 16 / 9 =
        // 1200).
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
        // WaitForExit returns false if the process has not exited within 120,000 ms, which fails
        // the test.
        Assert.True(run.WaitForExit(120_000));
        Assert.Equal(0, run.ExitCode);
        // Assert.Subset needs every listed name among the written files, and extra files are
        // allowed.
        Assert.Subset(Directory.GetFiles(dir).Select(Path.GetFileName).ToHashSet(),
            new HashSet<string?> { "main-cache.png", "main-settings.png", "dialog-welcome.png", "dialog-whats-new.png", "report.png", "report-card.png", "gate.png", "start-failed.png" });
    }
}
