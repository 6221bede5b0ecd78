using BelraRex.Core.CryEngine;

namespace BelraRex.Tests.Readers;

public class CryHitsTests
{
    [Fact]
    public async Task BatchesThatHitOrDontCompleteAreSplitDownToTheItemsThatHit()
    {
        // Item x compiled with candidate c makes key 10x + c (the control, c = -1, makes 10x + 9).
        // The game holds items 3 and 5 under candidate 1, item 5 under 2 and item 6's control key.
        var game = new HashSet<ulong> { 31, 51, 52, 69 };
        var counts = new Dictionary<string, long>();
        var hits = await CryHits.Find([0, 1, 2, 3, 4, 5, 6, 7],
            (xs, c) => Task.FromResult((xs.Select(x => (ulong)(10 * x + (c < 0 ? 9 : c))).ToHashSet(), !(c == 2 && xs.Contains(7)))),
            game, [1, 2], 4, (k, n) => counts[k] = counts.GetValueOrDefault(k) + n, CancellationToken.None);

        Assert.Equal([(3, [1]), (5, [1, 2])], hits.Select(h => (h.Item, h.Cands)));
        Assert.Equal(1, counts["incomplete"]);
    }
}
