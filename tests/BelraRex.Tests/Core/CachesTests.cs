/*
 * Checks the Cache page's inventory, built by the kernel from cache files written into a temporary
 * home. It covers Mesa caches under a Steam library's shadercache folder, NVIDIA's per-driver and
 * unattributed DXCache files, and AMD's DxcCache. Deleting items or whole groups updates later
 * inventories. On Windows with an AMD GPU, compiling a game keeps its cache entry aside, and that
 * entry can be put back or dropped. The last test checks the text of the delete-everything
 * warning.
 */
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Vendors;
using BelraRex.Ui.Models;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The Cache page's inventory over made-up driver caches (Mesa's of Steam games, NVIDIA's and AMD's on
/// Windows), its deletes and AMD's kept-aside caches.</summary>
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
        // The caches are written before the scan, so the scanned kernel sees both games with their
        // files.
        var k = await MadeUpSteam.Scanned(home);

        var inv = k.CacheInventory();
        var folder = Assert.Single(inv.Folders);
        Assert.Equal(Path.Combine(home.Home, MadeUpSteam.Library, "shadercache"), folder.Path);
        // The single shadercache folder holds both games' files: 10 + 30 = 40 bytes.
        Assert.Equal(40, folder.Bytes);
        var group = Assert.Single(inv.Groups);
        Assert.Equal(CacheGroupKind.Installed, group.Kind);
        // Game 200, with 30 of the 40 bytes, is listed before Game 100.
        Assert.Equal(["Game 200", "Game 100"], group.Items.Select(i => i.Name));
        Assert.Equal(["steam:100"], group.Items[1].GameIds);
        Assert.EndsWith(": Game 200, Game 100. Files in use are skipped.", CacheVm.Consequence(group.Kind, group.Items));
        Assert.Equal(10, k.GameCaches("steam:100").Single().Bytes);

        // Deleting one item removes only that game's file and reports its 10 bytes as one file.
        // The next inventory lists only Game 200.
        var one = k.DeleteCaches([group.Items[1]]);
        Assert.Equal((10L, 1), (one.Bytes, one.Files));
        Assert.False(File.Exists(a));
        Assert.Equal(["Game 200"], k.CacheInventory().Groups.Single().Items.Select(i => i.Name));

        // Everything(withOthers: false) selects all the remaining installed-game items, which
        // leaves the inventory with no groups.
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
        // The first clear deletes the game's file and returns true. The second finds nothing left
        // to delete and returns false.
        Assert.False(k.ClearGameCache("steam:100"));
        Assert.True(File.Exists(b));
    }

    [Fact]
    public void NvidiasOldDriverCacheIsTheOldDriverGroupUndatedWhereTheDriverGivesNoDate()
    {
        using var home = new TempHome();
        // A file under PerDriverVersion/DXCache is counted as the old driver's cache and named by
        // its file name without the extension.
        home.Write(".local/share/NVIDIA/PerDriverVersion/DXCache/1a2b3c4d.bin", new string('x', 40));
        // A file directly under DXCache is attributed to no game and no old driver, so its 10
        // bytes count as Unattributed.
        home.Write(".local/share/NVIDIA/DXCache/0011223344556677.nvph", new string('x', 10));
        // The kernel is built with an NVIDIA adapter and a driver version but no install date,
        // which is what gives the undated text.
        var k = new Kernel(new AppStore(home.Data), new VendorBackend(
            new DxgiAdapter(new GpuInfo(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4070", "566.36"), 0x2786, 0), GpuBackends.NvidiaCaps, () => 0, null));

        var inv = k.CacheInventory();
        Assert.Equal(40, k.OldDriverBytes());
        Assert.Equal(10, inv.Bytes(CacheGroupKind.Unattributed));
        var old = inv.Groups.Single(g => g.Kind == CacheGroupKind.OldDriver);
        Assert.Equal("1a2b3c4d", Assert.Single(old.Items).Name);
        Assert.Equal("Written before the current driver was installed. It hasn't used them since.", CacheNames.Texts(old.Kind, inv.DriverInstalled).Item2);
    }

    [Fact]
    public async Task OnWindowsWithAnAmdGpuACompiledGamesCacheIsKeptAsidePutBackAndDropped()
    {
        // Skipped on other systems, because keeping the cache aside relies on Windows hard links.
        Assert.SkipUnless(OperatingSystem.IsWindows(), "AMD's cache is kept aside through Windows' hard links");
        using var home = new TempHome();
        var entry = home.Write("DxcCache/game.parc", new string('x', 100));
        home.Write("DxcCache/other.parc", "y");
        // The AMD backend reads the DxcCache folder where game.parc and other.parc were written.
        var (k, id) = await QueueTests.Game(home, 1, new AmdBackend(new DxgiAdapter(new GpuInfo(GpuVendor.Amd, "AMD Radeon RX 7900 XTX",
            "32.0.12033.1030"), 0x744c, 0), GpuBackends.AmdCaps, new AmdAppCache(Path.GetDirectoryName(entry)!)));
        var r = k.Store.LoadGame(id)!;
        // The cache key "game" ties the game to game.parc and not to other.parc.
        r.CacheKeys = ["game"];
        k.Store.SaveGame(id, r);
        // Host.Core is pointed at this kernel before SettingsVm.KeptGames is read.
        Host.Core = k;

        k.Compile(id);
        await QueueTests.Until(() => k.Queue.Single(q => q.GameId == id).Stage is QueueStage.Done or QueueStage.Failed);
        // After the compile ends, whether it succeeded or failed, the 100-byte game.parc has been
        // kept aside, and no put-back time is set yet.
        Assert.Equal(new KeptCache(100, 0), Assert.Single(SettingsVm.KeptGames).Kept);

        File.Delete(entry);
        // Putting the kept copy back brings back the deleted game.parc and records a PutBackAt
        // time.
        k.PutBackKept(id);
        Assert.True(File.Exists(entry));
        Assert.NotNull(Assert.Single(SettingsVm.KeptGames).Kept!.PutBackAt);

        // Dropping the kept cache removes the game's "kept" folder and its entry in the kept list.
        k.DropKeptCache(id);
        Assert.Empty(SettingsVm.KeptGames);
        Assert.False(Directory.Exists(Path.Combine(k.Store.GameDir(id), "kept")));
    }

    [Fact]
    public void TheEverythingWarningCountsTheInstalledGamesAndSaysWhenOthersGoToo()
    {
        static CacheItem Item(string name, CacheGroupKind kind, long bytes) =>
            new(name, kind, [new CacheFile("/c/" + name, bytes, default)], [], []);
        // One 1 MiB item in each of two groups: Installed and Unattributed.
        var inv = new CacheInventory([], [
            new CacheGroup(CacheGroupKind.Installed, [Item("A", CacheGroupKind.Installed, 1 << 20)]),
            new CacheGroup(CacheGroupKind.Unattributed, [Item("B", CacheGroupKind.Unattributed, 1 << 20)])]);

        // Without others, the warning counts only the installed item, 1 MiB and one game. With
        // others, it adds the unattributed item for 2 MiB and mentions other apps.
        var without = BelraRex.Core.App.BelraRex.EverythingWarning(inv, includeOthers: false);
        var with = BelraRex.Core.App.BelraRex.EverythingWarning(inv, includeOthers: true);

        Assert.Contains("1 installed game among them", without);
        Assert.Contains(Format.Bytes(1 << 20), without);
        Assert.Contains(Format.Bytes(2 << 20), with);
        Assert.Contains("Other apps", with);
    }
}
