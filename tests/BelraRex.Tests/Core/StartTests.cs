using Avalonia;
using Avalonia.Headless.XUnit;
using BelraRex.Core.App;
using BelraRex.Tests.Ui;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using Kernel = BelraRex.Core.App.BelraRex;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Core;

/// <summary>The normal start, on a made-up data folder: the main window over the real core, and its Cache page
/// over the core's inventory.</summary>
public sealed class StartTests
{
    [AvaloniaFact]
    public void ANormalStartOpensTheMainWindowOverTheCoreAndScansAndTheCachePageShowsTheDriversCacheOfAScannedGame()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        home.Write($"{MadeUpSteam.Library}/shadercache/100/mesa_shader_cache_sf/a/one.foz", "12345");

        ((UiApp)Application.Current!).Start([]);

        var core = Assert.IsType<Kernel>(Host.Core);
        Assert.Equal(home.Data, core.Store.Dir);
        Assert.True(UiApp.Main.IsVisible);
        var page = Assert.IsType<CachePage>(UiApp.Main.Current);
        Headless.Until(() => core.Games.Count == 1);
        Assert.Equal("Game 100", core.Games[0].Game.Name);
        page.Vm.GamesChanged();
        Headless.Until(() => page.Vm.Inventory is { Groups.Count: 1 });
        var item = page.Vm.Inventory!.Groups.Single().Items.Single();
        Assert.Equal((CacheGroupKind.Installed, "Game 100", 5L), (item.Kind, item.Name, item.Bytes));
    }
}
