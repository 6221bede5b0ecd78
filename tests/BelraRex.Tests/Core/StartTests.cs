using Avalonia;
using Avalonia.Headless.XUnit;
using BelraRex.Tests.Ui;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using Kernel = BelraRex.Core.App.BelraRex;
using UiApp = BelraRex.Ui.App;

namespace BelraRex.Tests.Core;

/// <summary>The normal start, on a made-up data folder: the main window over the real core.</summary>
public sealed class StartTests
{
    [AvaloniaFact]
    public void A_normal_start_opens_the_main_window_over_the_core_and_scans()
    {
        using var home = new TempHome();
        var root = Path.Combine(home.Home, ".local", "share", "Steam");
        home.Write(".local/share/Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n}}\n");
        home.Write(".local/share/Steam/steamapps/appmanifest_100.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"100\"\n\t\"name\"\t\t\"Game 100\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"G100\"\n}\n");
        home.Write(".local/share/Steam/steamapps/common/G100/G100.exe", "MZ");

        ((UiApp)Application.Current!).Start([]);

        var core = Assert.IsType<Kernel>(Host.Core);
        Assert.Equal(home.Data, core.Store.Dir);
        Assert.True(UiApp.Main.IsVisible);
        Assert.IsType<CachePage>(UiApp.Main.Current);
        Headless.Until(() => core.Games.Count == 1);
        Assert.Equal("Game 100", core.Games[0].Game.Name);
    }
}
