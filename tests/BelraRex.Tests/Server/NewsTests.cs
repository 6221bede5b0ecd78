/*
 * Tests signed news: the items are filtered by channel, date, expiry, version and game, and they
 * are read back from the kept copy when nothing can be fetched. The envelope checks refuse another
 * key, another slot or another channel, and a refused fetch leaves the kept copy in place.
 */
using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Tests.Server;

public sealed class NewsTests
{
    private const string Feed = """
        {"items":[
          {"id":"shown","date":"2026-10-01","title":"Shown","body":"For everyone."},
          {"id":"alpha-only","date":"2026-10-01","title":"Alpha","body":"For alpha builds.","channels":["alpha"]},
          {"id":"expired","date":"2026-09-01","title":"Old","body":"Gone.","expires":"2026-10-21"},
          {"id":"later","date":"2026-10-23","title":"Later","body":"Not yet."},
          {"id":"newer-build","date":"2026-10-01","title":"Newer","body":"For 3.0.","minVersion":"3.0.0"},
          {"id":"other-game","date":"2026-10-01","title":"A game","body":"About a game.","game":"elden-ring"}
        ]}
        """;

    /// <summary>
    /// The fixed day falls after the expiry of the expired item and before the date of the later
    /// item, so the date checks drop both of them.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 10, 22);

    /// <summary>
    /// The game predicate accepts only one id, so the item for another game is left out. The
    /// version decides whether the alpha and minimum-version items show.
    /// </summary>
    private static NewsTarget Target(string version) =>
        new(AppVersion.Parse(version), [], GpuVendor.Nvidia, id => id == "cyberpunk");

    [Fact]
    public async Task NewsFromTheServerIsShownByItsRulesAndReadBackOffline()
    {
        using var home = new TempHome();
        using var key = new Signed();
        var trust = new ContentTrust(key.Keys);
        var cache = Path.Combine(home.Data, "news.json");
        using (var api = new StandIn(home))
        {
            api.Serve("news.json", key.Envelope(News.Name, Feed));
            var news = await News.FetchAsync(cache, trust);

            // A plain 2.0.0 target sees only the item with no restriction, because it is below the
            // 3.0.0 minimum and is not an alpha build.
            Assert.Equal(["shown"], news.For(Target("2.0.0"), Today).Select(i => i.Id));
            // The alpha pre-release also receives the alpha-channel item.
            Assert.Equal(["alpha-only", "shown"], news.For(Target("2.0.0-alpha"), Today).Select(i => i.Id));
        }

        // Offline: nothing to fetch, the kept copy is checked again and read back.
        Assert.Null(await News.FetchAsync(cache, trust));
        Assert.Equal(["shown"], News.Cached(cache, trust, []).For(Target("2.0.0"), Today).Select(i => i.Id));
    }

    [Fact]
    public async Task OnlyTheMakersEnvelopeForThisSlotAndChannelIsAccepted()
    {
        using var home = new TempHome();
        using var key = new Signed();
        using var other = new Signed();
        var cache = Path.Combine(home.Data, "news.json");
        using var api = new StandIn(home);
        api.Serve("news.json", key.Envelope(News.Name, Feed));
        Assert.NotNull(await News.FetchAsync(cache, new ContentTrust(key.Keys)));

        // Another key, another slot's envelope, or one signed for another channel is refused, and
        // the kept copy stays.
        Assert.Null(await News.FetchAsync(cache, new ContentTrust(other.Keys)));
        // This envelope is correctly signed but names another slot.
        api.Serve("news.json", key.Envelope(CompatFeed.Name, Feed));
        Assert.Null(await News.FetchAsync(cache, new ContentTrust(key.Keys)));
        api.Serve("news.json", key.Envelope(News.Name, Feed, """["alpha"]"""));
        // The feed is signed for the alpha channel but fetched for stable.
        Assert.Null(await News.FetchAsync(cache, new ContentTrust(key.Keys), channels: News.Channels("stable")));
        Assert.NotNull(News.Cached(cache, new ContentTrust(key.Keys), []));
    }
}
