using System.Text;
using BelraRex.Core;
using BelraRex.Core.Games;

namespace BelraRex.Tests.Games;

/// <summary>Each launcher's source over a made-up home holding that launcher's own files: the games
/// it lists, and one whose program is missing, which it leaves out.</summary>
public sealed class SourceTests
{
    private static string Exe(TempHome home, string relative) => home.Write(relative, "MZ");

    [Fact]
    public void SteamListsTheInstalledAppsOfEveryLibrary()
    {
        using var home = new TempHome();
        var root = Path.Combine(home.Home, ".local", "share", "Steam");
        var lib2 = Path.Combine(home.Home, "Lib2");
        home.Write(".local/share/Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib2}\"\n\t}}\n}}\n");
        static string Acf(string id, string dir) =>
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"Game {id}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"{dir}\"\n\t\"buildid\"\t\t\"42\"\n}}\n";
        home.Write(".local/share/Steam/steamapps/appmanifest_100.acf", Acf("100", "Hundred"));
        var hundred = Exe(home, ".local/share/Steam/steamapps/common/Hundred/Hundred.exe");
        home.Write(".local/share/Steam/steamapps/appmanifest_200.acf", Acf("200", "NoExe"));
        home.Write(".local/share/Steam/steamapps/common/NoExe/readme.txt", "no program here");
        home.Write("Lib2/steamapps/appmanifest_300.acf", Acf("300", "Three"));
        var three = Exe(home, "Lib2/steamapps/common/Three/bin/x64/three.exe");

        Assert.Equal(root, SteamSource.Root());
        var games = new SteamSource().Discover();

        Assert.Equal(["steam:100", "steam:300"], games.Select(g => g.Id));
        Assert.Equal(new Game("steam:100", "Game 100", Store.Steam, Path.GetDirectoryName(hundred)!, hundred, "42"), games[0]);
        Assert.Equal(three, games[1].ExePath);
    }

    [Fact]
    public void SteamRootIsAFullPathWithoutSteam()
    {
        using var home = new TempHome();
        Assert.Equal(Path.Combine(home.Home, ".local", "share", "Steam"), SteamSource.Root());
        Assert.Equal([SteamSource.Root()], SteamSource.Libraries(SteamSource.Root()));
    }

    [Fact]
    public void HeroicListsEpicAndGogInstallsWithTheirPrograms()
    {
        using var home = new TempHome();
        var a = Path.Combine(home.Home, "Games", "A");
        var exe = Exe(home, "Games/A/Bin/GameA.exe");
        home.Write(".config/heroic/legendaryConfig/legendary/installed.json", $$$"""
            {"AppA": {"title": "Game A", "install_path": "{{{a}}}", "executable": "bin/gamea.exe", "platform": "Windows", "is_dlc": false, "version": "1.2"},
             "AppB": {"title": "Game B", "install_path": "{{{home.Home}}}/Games/B", "executable": "B.exe", "platform": "Windows", "is_dlc": false}}
            """);
        Directory.CreateDirectory(Path.Combine(home.Home, "Games", "B"));
        var g = Path.Combine(home.Home, "Games", "G");
        var gog = Exe(home, "Games/G/bin/gog.exe");
        home.Write("Games/G/goggame-1207.info", """{"name": "Gog Game", "playTasks": [{"isPrimary": true, "type": "FileTask", "path": "BIN\\gog.exe"}]}""");
        home.Write(".config/heroic/gog_store/installed.json", $$$"""
            {"installed": [{"appName": "1207", "platform": "windows", "install_path": "{{{g}}}", "version": "2.0", "is_dlc": false}]}
            """);

        var epic = new HeroicSource(HeroicSource.Runner.Legendary).Discover();
        var gogs = new HeroicSource(HeroicSource.Runner.Gog).Discover();

        Assert.Equal([new Game("epic:AppA", "Game A", Store.Epic, a, exe, "1.2")], epic);
        Assert.Equal([new Game("gog:1207", "Gog Game", Store.Other, g, gog)], gogs);
    }


    [Fact]
    public void FaugusListsItsGamesWithTheHomeExpanded()
    {
        using var home = new TempHome();
        var exe = Exe(home, "Games/F/Game.exe");
        home.Write(".local/share/faugus-launcher/games.json", """
            [{"gameid": "fg", "title": "Faugus Game", "path": "~/Games/F/Game.exe", "prefix": "~/pfx", "runner": "GE-Proton"},
             {"gameid": "gone", "title": "Gone", "path": "~/Games/F/Gone.exe", "prefix": "~/pfx", "runner": "GE-Proton"}]
            """);

        var games = new FaugusSource().Discover();

        Assert.Equal([new Game("faugus:fg", "Faugus Game", Store.Other, Path.GetDirectoryName(exe)!, exe)], games);
    }

    [Fact]
    public void SteamShortcutsListTheNonSteamGamesOfTheRecentAccount()
    {
        using var home = new TempHome();
        var exe = Exe(home, "Games/S/Game.exe");
        var dir = Path.GetDirectoryName(exe)!;
        home.Write(".local/share/Steam/config/loginusers.vdf", "\"users\"\n{\n\t\"76561197960265851\"\n\t{\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}\n");
        var vdf = Path.Combine(home.Home, ".local/share/Steam/userdata/123/config/shortcuts.vdf");
        Directory.CreateDirectory(Path.GetDirectoryName(vdf)!);
        File.WriteAllBytes(vdf, Shortcuts((0x8000_0001, "Shortcut Game", exe, dir), (0x8000_0002, "Gone", Path.Combine(dir, "Gone.exe"), dir)));

        Assert.Equal(123u, SteamSource.RecentAccount(SteamSource.Root()));
        var games = new SteamShortcutSource().Discover();

        Assert.Equal([new Game("steam-shortcut:2147483649", "Shortcut Game", Store.Other, dir, exe)], games);
    }

    /// <summary>A binary <c>shortcuts.vdf</c> as the Steam client writes it.</summary>
    private static byte[] Shortcuts(params (uint App, string Name, string Exe, string Dir)[] all)
    {
        var b = new List<byte>();
        void Key(byte type, string key) { b.Add(type); Str(key); }
        void Str(string s) { b.AddRange(Encoding.UTF8.GetBytes(s)); b.Add(0); }
        Key(0, "shortcuts");
        for (var i = 0; i < all.Length; i++)
        {
            Key(0, i.ToString());
            Key(2, "appid"); b.AddRange(BitConverter.GetBytes(all[i].App));
            Key(1, "AppName"); Str(all[i].Name);
            Key(1, "Exe"); Str('"' + all[i].Exe + '"');
            Key(1, "StartDir"); Str('"' + all[i].Dir + '"');
            b.Add(8);
        }
        b.Add(8);
        b.Add(8);
        return [.. b];
    }
}
