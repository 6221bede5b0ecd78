/*
 * These tests drive the core, aliased Kernel, over a TempHome whose data folder backs an AppStore,
 * with games written by MadeUpSteam and Installs. A restart is a fresh Kernel built by Open over
 * the same data folder, so anything asserted on the second instance must have been saved by the
 * first. They cover scan results and engines, cache sizes, the kept game list, hidden games,
 * manual games, settings, left-out folders and chosen programs.
 */
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Games;
using BelraRex.Core.Source2;
using BelraRex.Tests.Readers;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The core over a made-up home and data folder: its scan of the launchers' games, the
/// games hidden and added by hand, and what it keeps across a restart.</summary>
public sealed class LibraryTests
{
    /// <summary>
    /// Each call makes a new core. Two calls over the same home.Data stand for a run and a restart.
    /// </summary>
    private static Kernel Open(TempHome home) => new(new AppStore(home.Data));

    [Fact]
    public async Task AScanFindsTheLaunchersGamesWithTheirEngines()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        // Only G200 gets a Source2 install, so game 200 gets an engine and Ready while game 100
        // has none and is Unsupported.
        Installs.Source2(Path.Combine(home.Home, ".local/share/Steam/steamapps/common/G200"));
        // The cache file holds five characters, which the scan reports as CacheOnDisk 5 for game
        // 200.
        home.Write(".local/share/Steam/steamapps/shadercache/200/fozpipelinesv6/steamapprun_pipeline_cache.foz", "12345");
        var k = Open(home);

        var games = await k.ScanAsync(CancellationToken.None);

        // The games come back ordered by id, and the list returned is the one the core keeps in
        // Games.
        Assert.Equal(["steam:100", "steam:200"], games.Select(g => g.Game.Id));
        Assert.Equal(games, k.Games);
        Assert.Null(games[0].Engine);
        Assert.Equal(GameStatus.Unsupported, games[0].Status);
        // A game with no engine is still not unchecked, because the scan has already decided it is
        // Unsupported.
        Assert.False(Kernel.IsUnchecked(games[0]));
        Assert.Equal(Source2Reader.Family, games[1].Engine?.Family);
        Assert.Equal(GameStatus.Ready, games[1].Status);
        Assert.Equal(5, games[1].CacheOnDisk);
        // ScanProgress is null again once the awaited scan has finished.
        Assert.Null(k.ScanProgress);
    }

    [Fact]
    public async Task CacheSizesAreCountedAgainOnRequest()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);
        // No cache was written before the scan, so the size is null rather than zero.
        Assert.Null(k.Games[0].CacheOnDisk);
        GameState? told = null;
        k.GameChanged += s => told = s;

        // The 3-byte file written after the scan is only counted when RefreshCacheSizes runs, and
        // that also raises GameChanged with the new state.
        home.Write(".local/share/Steam/steamapps/shadercache/100/mesa_shader_cache_sf/index", "123");
        k.RefreshCacheSizes();

        Assert.Equal(3, k.Games[0].CacheOnDisk);
        Assert.Equal(k.Games[0], told);
    }

    [Fact]
    public async Task AScanAfterAScanKeepsItsListUntilARescan()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);
        // Game 200 appears on disk after the first scan. ScanAsync still returns the kept list of
        // one game, and only RescanAsync reads the launchers again and finds two.
        MadeUpSteam.Games(home, "100", "200");

        Assert.Single(await k.ScanAsync(CancellationToken.None));
        Assert.Equal(2, (await k.RescanAsync(CancellationToken.None)).Count);
    }

    [Fact]
    public async Task AHiddenGameStaysHiddenAfterARestart()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);
        GameState? told = null;
        k.GameChanged += s => told = s;

        // HideGame raises GameChanged for that game and saves the choice. A new core therefore
        // leaves the game out of its scan and lists it under HiddenGames.
        k.HideGame("steam:100");
        Assert.Equal("steam:100", told?.Game.Id);

        var again = Open(home);
        Assert.Equal(["steam:200"], (await again.ScanAsync(CancellationToken.None)).Select(g => g.Game.Id));
        Assert.Equal(["steam:100"], again.HiddenGames.Select(g => g.Id));

        again.ShowGame("steam:100");
        Assert.Empty(again.HiddenGames);
        // A third core finds both games again, so ShowGame was saved as well.
        Assert.Equal(2, (await Open(home).ScanAsync(CancellationToken.None)).Count);
    }

    [Fact]
    public async Task AManualGameIsAddedFoundRenamedAndRemoved()
    {
        using var home = new TempHome();
        var exe = home.Write("Games/M/Binaries/Win64/M.exe", "MZ");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);

        // The preview adds nothing: Existed is false, and the add that follows returns a state
        // equal to the preview.
        var preview = k.PreviewManualGame(exe);
        Assert.False(preview.Existed);
        Assert.Equal("M", preview.Game.Name);
        // A null result means the folder is accepted.
        Assert.Null(k.ManualFolderProblem(exe, Path.Combine(home.Home, "Games", "M")));
        var added = k.AddManualGame(exe);
        Assert.Equal(preview, added);
        Assert.Equal([added.Game.Id], k.Games.Select(g => g.Game.Id));

        var again = Open(home);
        // The manual game was saved, so a new core's scan returns the identical Game, and
        // previewing the same program now reports Existed.
        Assert.Equal([added.Game], (await again.ScanAsync(CancellationToken.None)).Select(g => g.Game));
        Assert.True(again.PreviewManualGame(exe).Existed);
        again.RenameManualGame(added.Game.Id, "My Game");
        Assert.Equal("My Game", Assert.Single(again.Games).Game.Name);
        // The rename is saved as well as shown, since a further core reads the new name.
        Assert.Equal("My Game", Assert.Single(await Open(home).ScanAsync(CancellationToken.None)).Game.Name);

        again.RemoveManualGame(added.Game.Id);
        Assert.Empty(again.Games);
        // Removal also deletes the game from the store, so a fresh core's scan finds nothing.
        Assert.Empty(await Open(home).ScanAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AManualGameInALaunchersGameFolderIsRefusedAndElsewhereIsNamedAfterItsFolder()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var tool = home.Write($"{MadeUpSteam.Library}/common/G100/tools/t.exe", "MZ");
        var exe = home.Write("Games/M/tools/m.exe", "MZ");
        var k = await MadeUpSteam.Scanned(home);

        // The folder is a launcher game's own folder, so it is refused with a message ending in
        // that game's name from its manifest, "Game 100".
        var problem = k.ManualFolderProblem(tool, MadeUpSteam.Folder(home, "100"));
        Assert.EndsWith("is already Game 100's folder", problem);
        // AddManualGame throws an ArgumentException with the same text that ManualFolderProblem
        // returns.
        Assert.Equal(problem, Assert.Throws<ArgumentException>(() => k.AddManualGame(tool, MadeUpSteam.Folder(home, "100"))).Message);
        // When a folder is given, a program under its tools folder is named after that folder,
        // "M", not after the program.
        Assert.Equal("M", k.AddManualGame(exe, Path.Combine(home.Home, "Games", "M")).Game.Name);
        Assert.Equal(2, k.Games.Count);
    }

    [Fact]
    public async Task SettingsAndAGamesOwnSettingsSurviveARestart()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);

        // Settings is replaced whole with a with-expression, and the assignment is what saves it,
        // as the restarted core shows.
        k.Settings = k.Settings with { Threads = 3, LeftOutFolders = ["/x"] };
        k.SetGameRayTracing("steam:100", false);
        k.SetGameCacheCap("steam:100", 12);
        k.SetGameUseShared("steam:100", false);
        // The override is a nullable bool, so false is checked with Assert.Equal rather than
        // Assert.False.
        Assert.Equal(false, k.Games[0].RayTracingOverride);

        var again = Open(home);
        var s = Assert.Single(await again.ScanAsync(CancellationToken.None));
        Assert.Equal(3, again.Settings.Threads);
        Assert.Equal(["/x"], again.Settings.LeftOutFolders);
        Assert.Equal(false, s.RayTracingOverride);
        Assert.Equal(12, s.CacheCapGB);
        Assert.Equal(false, s.SharedChoice);
    }

    [Fact]
    public async Task AFolderLeftOutIsNotScannedUntilScannedAgain()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        // The core is held as IBelraRex, so these calls go through the interface.
        IBelraRex k = Open(home);
        var folder = Path.Combine(home.Home, ".local", "share", "Steam", "steamapps", "common", "G100");

        // The folder is left out before the first scan, so the scan skips game 100, and the
        // setting is saved for a new core.
        k.LeaveOutFolder(folder);
        Assert.Equal(["steam:200"], (await k.ScanAsync(CancellationToken.None)).Select(g => g.Game.Id));
        Assert.Equal([folder], Open(home).Settings.LeftOutFolders);

        // The folder given upper-cased still clears the entry, so the match ignores case.
        // RescanAsync is needed because ScanAsync keeps its first list.
        k.ScanFolderAgain(folder.ToUpperInvariant());
        Assert.Equal(2, (await k.RescanAsync(CancellationToken.None)).Count);
    }

    [Fact]
    public async Task AChosenProgramMustBeInsideTheGamesFolder()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var other = home.Write(".local/share/Steam/steamapps/common/G100/bin/Other.exe", "MZ");
        var k = Open(home);
        await k.ScanAsync(CancellationToken.None);

        // A program inside the game's folder replaces ExePath and sets ExeChosen.
        k.SetGameExe("steam:100", other);
        Assert.Equal(other, k.Games[0].Game.ExePath);
        Assert.True(k.Games[0].ExeChosen);
        // A program outside the game's folder is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => k.SetGameExe("steam:100", home.Write("Elsewhere.exe", "MZ")));
        // Passing null clears the choice, and ExeChosen goes back to false.
        k.SetGameExe("steam:100", null!);
        Assert.False(k.Games[0].ExeChosen);
    }
}
