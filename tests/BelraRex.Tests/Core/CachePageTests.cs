using Avalonia;
using Avalonia.Headless.XUnit;
using BelraRex.Core.App;
using BelraRex.Tests.Ui;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Core;

/// <summary>The Cache page of a normal start, over the real core's inventory.</summary>
public sealed class CachePageTests
{
    [AvaloniaFact]
    public void TheCachePageShowsTheDriversCacheOfAScannedGame()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        home.Write($"{MadeUpSteam.Library}/shadercache/100/mesa_shader_cache_sf/a/one.foz", "12345");

        ((UiApp)Application.Current!).Start([]);

        var page = Assert.IsType<CachePage>(UiApp.Main.Current);
        Headless.Until(() => Host.Core.Games.Count == 1);
        page.Vm.GamesChanged();
        Headless.Until(() => page.Vm.Inventory is { Groups.Count: 1 });
        var item = page.Vm.Inventory!.Groups.Single().Items.Single();
        Assert.Equal((CacheGroupKind.Installed, "Game 100", 5L), (item.Kind, item.Name, item.Bytes));
    }
}
