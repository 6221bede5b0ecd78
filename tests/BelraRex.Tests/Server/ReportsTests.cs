/*
 * Tests the compatibility feed end to end against the local API server. The test signs the feed
 * JSON with a test key, and the server serves it. The test then checks the verdict that the
 * fetched feed gives for a matching game and GPU, and that a fetch after the file is gone returns
 * null and deletes the cached copy.
 */
using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Tests.Server;

/// <summary>
/// Each test builds its own home, key and server, and `using` disposes them in reverse order, so
/// the server stops before the temporary folder is deleted.
/// </summary>
public sealed class ReportsTests
{
    /// <summary>
    /// The one class has 12 devices, above min_devices 5, and three quarters of its shares are gone
    /// (0.5) or better (0.25); for this data the test expects Helped.
    /// </summary>
    private const string Compat = """
        {"generated":"2026-10-01","min_devices":5,
         "families":[{"vendor":"nvidia","family":"rtx-40","match":["RTX 40"]}],
         "games":[{"ids":["steam:1091500"],"classes":[
           {"vendor":"nvidia","family":"rtx-40","devices":12,"shares":{"gone":0.5,"better":0.25,"no_help":0.1,"worse":0.05,"no_start":0,"not_compiled":0,"no_stutter_before":0.1}}]}]}
        """;

    [Fact]
    public async Task TheCompatFeedGivesAVerdictAndIsDroppedWhenWithdrawn()
    {
        using var home = new TempHome();
        using var key = new Signed();
        // StandIn must come after TempHome because its content folder lives under home.Root, and
        // it points the API setting that RouteFailover.Default reads at its server.
        using var api = new StandIn(home);
        var trust = new ContentTrust(key.Keys);
        // The cache sits in the temporary data folder, so the kept copy the fetch writes never
        // reaches the real one.
        var cache = Path.Combine(home.Data, CompatFeed.FileName);
        // The game id matches the feed's ids entry exactly, which is what lets For find the game's
        // classes.
        var game = new Game("steam:1091500", "Cyberpunk 2077", Store.Steam, home.Home, Path.Combine(home.Home, "game.exe"));
        // The envelope is a v4.public token signed by key, and trust holds that key's public half,
        // so the fetch accepts the content.
        api.Serve(CompatFeed.FileName, key.Envelope(CompatFeed.Name, Compat));

        var feed = await CompatFeed.FetchAsync(trust, cache, RouteFailover.Default);

        // The vendor is nvidia and the device name contains the family's match text "RTX 40", so
        // the game's rtx-40 class applies.
        Assert.Equal(SimilarSystems.Helped, feed.For(game, "nvidia", "NVIDIA GeForce RTX 4070"));
        // A successful fetch leaves a signed copy in the cache file that Cached can read back with
        // the same trust.
        Assert.NotNull(CompatFeed.Cached(trust, cache));
        // A 404 means the list was withdrawn: the kept copy goes too.
        File.Delete(Path.Combine(api.Content, CompatFeed.FileName));
        Assert.Null(await CompatFeed.FetchAsync(trust, cache, RouteFailover.Default));
        Assert.False(File.Exists(cache));
    }
}
