using BelraRex.Core.App;

namespace BelraRex.Tests.Core;

/// <summary>A Steam library in a made-up home, and the core over its data folder.</summary>
internal static class MadeUpSteam
{
    public const string Library = ".local/share/Steam/steamapps";

    /// <summary>One installed game per id, each with its exe G{id}.exe in common/G{id}.</summary>
    public static void Games(TempHome home, params string[] ids)
    {
        var root = Path.Combine(home.Home, ".local", "share", "Steam");
        home.Write($"{Library}/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n}}\n");
        foreach (var id in ids)
        {
            home.Write($"{Library}/appmanifest_{id}.acf",
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"Game {id}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"G{id}\"\n}}\n");
            home.Write($"{Library}/common/G{id}/G{id}.exe", "MZ");
        }
    }

    /// <summary>The game's folder in the made-up home.</summary>
    public static string Folder(TempHome home, string id) => Path.Combine(home.Home, Library, "common", "G" + id);

    /// <summary>The core over the made-up data folder, its scan done.</summary>
    public static async Task<BelraRex.Core.App.BelraRex> Scanned(TempHome home)
    {
        var k = new BelraRex.Core.App.BelraRex(new AppStore(home.Data));
        await k.ScanAsync(CancellationToken.None);
        return k;
    }
}
