using BelraRex.Core.App;

namespace BelraRex.Tests.Core;

/// <summary>The Cache page's inventory over made-up Mesa caches of Steam games, and its deletes.</summary>
public sealed class CachesTests
{
    /// <summary>Mesa's single-file cache of a Steam game, as Steam's shadercache folder holds it.</summary>
    private static string MesaCache(TempHome home, string id, string file, int bytes) =>
        home.Write($"{MadeUpSteam.Library}/shadercache/{id}/mesa_shader_cache_sf/{file}", new string('x', bytes));

    [Fact]
    public async Task TheInventoryGroupsTheDriversCachesByGameAndDeletesAnItemThenAGroup()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        var a = MesaCache(home, "100", "a/one.foz", 10);
        var b = MesaCache(home, "200", "b/two.foz", 30);
        var k = await MadeUpSteam.Scanned(home);

        var inv = k.CacheInventory();
        var folder = Assert.Single(inv.Folders);
        Assert.Equal(Path.Combine(home.Home, MadeUpSteam.Library, "shadercache"), folder.Path);
        Assert.Equal(40, folder.Bytes);
        var group = Assert.Single(inv.Groups);
        Assert.Equal(CacheGroupKind.Installed, group.Kind);
        Assert.Equal(["Game 200", "Game 100"], group.Items.Select(i => i.Name));
        Assert.Equal(["steam:100"], group.Items[1].GameIds);
        Assert.Equal(10, k.GameCaches("steam:100").Single().Bytes);

        var one = k.DeleteCaches([group.Items[1]]);
        Assert.Equal((10L, 1), (one.Bytes, one.Files));
        Assert.False(File.Exists(a));
        Assert.Equal(["Game 200"], k.CacheInventory().Groups.Single().Items.Select(i => i.Name));

        k.DeleteCaches(k.CacheInventory().Everything(withOthers: false));
        Assert.False(File.Exists(b));
        Assert.Empty(k.CacheInventory().Groups);
        Assert.Empty(k.GameCaches("steam:200"));
    }

    [Fact]
    public async Task ClearingAGamesCacheLeavesTheOthers()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        MesaCache(home, "100", "a/one.foz", 10);
        var b = MesaCache(home, "200", "b/two.foz", 30);
        var k = await MadeUpSteam.Scanned(home);

        Assert.True(k.ClearGameCache("steam:100"));
        Assert.False(k.ClearGameCache("steam:100"));
        Assert.True(File.Exists(b));
    }

    [Fact]
    public void TheEverythingWarningCountsTheInstalledGamesAndSaysWhenOthersGoToo()
    {
        static CacheItem Item(string name, CacheGroupKind kind, long bytes) =>
            new(name, kind, [new CacheFile("/c/" + name, bytes, default)], [], []);
        var inv = new CacheInventory([], [
            new CacheGroup(CacheGroupKind.Installed, [Item("A", CacheGroupKind.Installed, 1 << 20)]),
            new CacheGroup(CacheGroupKind.Unattributed, [Item("B", CacheGroupKind.Unattributed, 1 << 20)])]);

        var without = BelraRex.Core.App.BelraRex.EverythingWarning(inv, includeOthers: false);
        var with = BelraRex.Core.App.BelraRex.EverythingWarning(inv, includeOthers: true);

        Assert.Contains("1 installed game among them", without);
        Assert.Contains(Format.Bytes(1 << 20), without);
        Assert.Contains(Format.Bytes(2 << 20), with);
        Assert.Contains("Other apps", with);
    }
}
