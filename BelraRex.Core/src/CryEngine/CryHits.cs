namespace BelraRex.Core.CryEngine;

/// <summary>
/// Group testing for the sampler search: which items, compiled with which candidate, make driver
/// cache keys the game's own cache holds and the control run does not. Items are compiled in
/// batches per candidate; a batch that hits, or that didn't complete, is split in halves down to
/// single items, so an incomplete batch is never read as a miss.
/// </summary>
public static class CryHits
{
    /// <summary>
    /// Each item that hit, with every candidate it hit with, in the order of
    /// <paramref name="items"/> and <paramref name="cands"/>. <paramref name="compile"/> is called
    /// first with all items and candidate -1, the control.
    /// </summary>
    public static async Task<List<(T Item, int[] Cands)>> Find<T>(IReadOnlyList<T> items,
        Func<IReadOnlyList<T>, int, Task<(HashSet<ulong> Keys, bool Complete)>> compile,
        IReadOnlySet<ulong> game, int[] cands, int batchSize, Action<string, long> count, CancellationToken ct)
    {
        if (items.Count == 0) return [];
        var (control, _) = await compile(items, -1);
        count("control", control.Count);
        var hits = new Dictionary<int, List<int>>();

        async Task Search(List<int> at, int c)
        {
            ct.ThrowIfCancellationRequested();
            var (keys, complete) = await compile([.. at.Select(i => items[i])], c);
            count("compiles", 1);
            bool hit = keys.Any(k => game.Contains(k) && !control.Contains(k));
            if (!hit && complete) return;
            if (at.Count == 1)
            {
                if (hit) (hits.TryGetValue(at[0], out var cs) ? cs : hits[at[0]] = []).Add(c);
                else count("incomplete", 1);
                return;
            }
            await Search(at[..(at.Count / 2)], c);
            await Search(at[(at.Count / 2)..], c);
        }

        foreach (var c in cands)
            for (int from = 0; from < items.Count; from += Math.Max(1, batchSize))
                await Search([.. Enumerable.Range(from, Math.Min(Math.Max(1, batchSize), items.Count - from))], c);
        count("hits", hits.Count);
        return [.. hits.OrderBy(h => h.Key).Select(h => (items[h.Key], h.Value.ToArray()))];
    }
}
