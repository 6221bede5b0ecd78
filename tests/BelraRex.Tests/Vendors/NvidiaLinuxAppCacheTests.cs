/*
 * Tests NvidiaLinuxAppCache over per-game folders under a games directory. Each game's GLCache
 * sets sit at CacheDir(game)/hash/device. A set's numbered .toc and .bin files share one key per
 * number, and a key can also be found from the files a running process holds open. The sizes are
 * picked so that every sum in the asserts can be traced.
 */
using BelraRex.Core.Vendors;
using BelraRex.Core.Warming;

namespace BelraRex.Tests.Vendors;

public class NvidiaLinuxAppCacheTests
{
    private const string Hash = "0123456789abcdef0123456789abcdef", Device = "fedcba9876543210";

    /// <summary>Writes a file of <paramref name="bytes"/> into a game's GLCache set folder.</summary>
    private static string Set(string games, string game, string file, int bytes)
    {
        // Every file goes into the one set named by Hash and Device, so each key reads
        // game/Hash/Device/number.
        var dir = Path.Combine(NvidiaLinuxAppCache.CacheDir(Path.Combine(games, game)), Hash, Device);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, file);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void TheGamesCachesAreListedSizedAndDeleted()
    {
        using var home = new TempHome();
        var games = Path.Combine(home.Data, "games");
        Set(games, "a", "0.toc", 10);
        Set(games, "a", "0.bin", 100);
        Set(games, "b", "1.bin", 1000);
        Set(games, "b", "notes.txt", 5);
        Directory.CreateDirectory(Path.Combine(games, "b", "proton-cache", "vkd3d"));
        // Game b's 7-byte vkd3d cache adds to the usage but has no key.
        File.WriteAllBytes(Path.Combine(games, "b", "proton-cache", "vkd3d", "cache.bin"), new byte[7]);
        var cache = new NvidiaLinuxAppCache(games);

        // Only the numbered .toc/.bin files of a set have keys; the usage counts everything in
        // the nvidia and vkd3d folders.
        Assert.Equal([$"a/{Hash}/{Device}/0", $"b/{Hash}/{Device}/1"], cache.AllKeys().Order());
        // Game a's key 0 covers both 0.toc (10 bytes) and 0.bin (100 bytes), which gives 110.
        Assert.Equal(110, cache.SizeOf(cache.KeysOf("a")));
        // 1122 = 110 from a + 1000 + 5 from b's set + 7 from b's vkd3d file.
        Assert.Equal(1122, cache.Usage());
        // 1005 is b's set folder, 1000 + 5; the 7 vkd3d bytes are not in it.
        Assert.Equal(1005, cache.Fullest());

        // Deleting a's key removes 0.toc and 0.bin, which makes 2.
        Assert.Equal(2, cache.Delete(cache.KeysOf("a")));
        Assert.Equal([$"b/{Hash}/{Device}/1"], cache.AllKeys());
    }

    [Fact]
    public void TheSetsARunningProcessHoldsOpenAreItsKeys()
    {
        using var home = new TempHome();
        var games = Path.Combine(home.Data, "games");
        var held = Set(games, "a", "0.bin", 1);
        Set(games, "a", "1.bin", 1);
        // This process holds 0.bin open, and the test finds its own process by pid to get the name
        // used for the lookup.
        using var open = File.OpenRead(held);
        var me = ProcessTree.Snapshot().Single(p => p.Pid == Environment.ProcessId);
        var cache = new NvidiaLinuxAppCache(games);

        // Only key 0 is held open; 1.bin exists but is not open, so it has no key here.
        Assert.Equal([$"a/{Hash}/{Device}/0"], cache.KeysOpenBy(me.Name));
        Assert.Empty(cache.KeysOpenBy("no-such-game.exe"));
    }
}
