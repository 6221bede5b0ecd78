using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BelraRex.Core.App;
using BelraRex.Tests.Ui;
using BelraRex.Ui;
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

    [AvaloniaFact]
    public void APreReleaseStartWithoutItsPassShowsOnlyTheGateAndScansNothing()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");

        ((UiApp)Application.Current!).Start([], preRelease: true);

        var gate = Assert.IsType<GateWindow>(UiApp.Gate);
        gate.Show();
        // The silent first attempt finds no pass and no account: the gate stays, and nothing is scanned.
        for (var until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until; Thread.Sleep(10)) Dispatcher.UIThread.RunJobs();
        Assert.Same(gate, UiApp.Gate);
        Assert.Empty(Assert.IsType<Kernel>(Host.Core).Games);
        Assert.DoesNotContain("scan", File.ReadAllText(Path.Combine(home.Data, AppLog.FileName)), StringComparison.OrdinalIgnoreCase);
        gate.Close();
    }
}
