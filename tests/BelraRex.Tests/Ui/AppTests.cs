/*
 * Headless UI tests that start the real App with --fake, which the test expects to put
 * FakeBelraRex behind Host.Core. Each test waits for the first page through Headless.Until, which
 * runs the UI thread's jobs until a condition holds or fails after five seconds. The cache test
 * then drives the delete flow: it clicks a row's Delete link, waits for the confirmation dialog in
 * the main window's dialog layer, clicks the dialog's Delete button, and checks the page's status
 * and groups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelraRex.App.Design;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Ui;

public sealed class AppTests
{
    /// <summary>
    /// Waits until the cache page's Vm.Inventory is set, so the callers see the page after the
    /// design core's inventory has loaded rather than while it is still loading.
    /// </summary>
    private static CachePage StartFake()
    {
        ((UiApp)Application.Current!).Start(["--fake"]);
        Headless.Until(() => UiApp.Main.Current is CachePage { Vm.Inventory: not null });
        return (CachePage)UiApp.Main.Current!;
    }

    [AvaloniaFact]
    public void AFakeStartShowsTheMainWindowOverTheDesignCore()
    {
        StartFake();

        Assert.True(UiApp.Main.IsVisible);
        Assert.IsType<FakeBelraRex>(Host.Core);
        Assert.NotNull(Host.Design);
    }

    [AvaloniaFact]
    public void TheCachePageListsTheDesignCoresInventoryAndDeletesAnItem()
    {
        var page = StartFake();
        // The group titles are compared in order, so a change to the grouping or to its sort order
        // fails here.
        Assert.Equal(["Installed games", "Old driver", "Other apps and games"], page.Vm.Groups.Select(g => g.Title));
        Assert.Contains(page.Vm.Groups[0].Items, i => i.Name == "Cyberpunk 2077");

        // The item's Delete link asks first; the dialog's Delete deletes.
        Headless.Until(() => Links(page).Any());
        // Every row has a Delete link, so the link is picked by its row's DataContext rather than
        // by position.
        var delete = Links(page).First(b => b.DataContext is CacheItemRow { Name: "Cyberpunk 2077" });
        // Raising Button.ClickEvent directly runs the link's click handler without any pointer
        // input.
        delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Headless.Until(() => UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Any());
        var dialog = UiApp.Main.Dialogs.Children.OfType<ContentDialog>().Single();
        Assert.StartsWith("Delete Cyberpunk 2077", dialog.Title);
        // The search stays within the dialog's descendants, so this Delete is the dialog's Button
        // and not one of the page's links.
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Delete")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The test waits for both the status and the row's removal, so the assertions below see
        // the deletion once it is finished.
        Headless.Until(() => page.Vm.HasStatus && page.Vm.Groups[0].Items.All(i => i.Name != "Cyberpunk 2077"));
        // The expected text is built with Format.Bytes, so the test does not depend on how the
        // formatter rounds the item's 5,400,000,000 bytes.
        Assert.Equal($"Deleted {Format.Bytes(5_400_000_000)} in 1 file.", page.Vm.StatusText);
        Assert.Equal(InfoBarSeverity.Success, page.Vm.StatusSeverity);
        // After the deletion the dialog layer itself is hidden again, not just left empty.
        Assert.False(UiApp.Main.Dialogs.IsVisible);
    }

    /// <summary>
    /// Only HyperlinkButtons whose content is the string "Delete" count, which skips the other
    /// controls on the page.
    /// </summary>
    private static IEnumerable<HyperlinkButton> Links(CachePage page) => page.GetVisualDescendants().OfType<HyperlinkButton>()
        .Where(b => b.Content as string == "Delete");
}
