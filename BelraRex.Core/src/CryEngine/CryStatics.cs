using System.Buffers.Binary;

namespace BelraRex.Core.CryEngine;

/// <summary>
/// Numbered static samplers and what a driver cache shows of them. Numbered sampler n differs from
/// every other only in its MinLOD (n), and hold n is the same sampler: the warm process creates
/// the holds first, so the driver's sampler slot n holds numbered sampler n, and a stage's cache
/// names by slot which sampler sits at which register.
/// </summary>
public static class CryStatics
{
    /// <summary>One compiled stage read back from a driver cache: the stage, its shape (compared
    /// with the game's own builds of that stage) and its static samplers as (slot, register).</summary>
    public sealed record StageRead(string StageId, byte[] Shape, IReadOnlyList<(uint Slot, uint Register)> Statics);

    /// <summary>Numbered sampler <paramref name="slot"/> as a D3D12_STATIC_SAMPLER_DESC at this register, space
    /// and visibility: point filtering, wrap addressing, LOD from <paramref name="slot"/> up.</summary>
    public static byte[] State(int slot, uint reg, uint space, uint vis) =>
        new CrySampler(0, 1, 1, 1, 0f, 1, 1, 0, slot, float.MaxValue).Desc(reg, space, vis);

    /// <summary>The holds of slots 0 to n-1.</summary>
    public static List<byte[]> Holds(int n) => [.. Enumerable.Range(0, n).Select(i => State(i, 0, 0, 0))];

    /// <summary>The holds as the warm process reads them: the count, then the descs end to end.</summary>
    public static byte[] HoldBytes(List<byte[]> holds)
    {
        var b = new byte[4 + holds.Sum(h => h.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(b, holds.Count);
        int at = 4;
        foreach (var h in holds) { h.CopyTo(b, at); at += h.Length; }
        return b;
    }

    public static void Count(Dictionary<string, int> counts, string key, int n) =>
        counts[key] = counts.GetValueOrDefault(key) + n;

    /// <summary>The slot each place's register was read back in; null Why when every place has
    /// exactly one. "places" when a register stands in two places, or a place has no slot or two.</summary>
    public static (Dictionary<uint, int> SlotByRegister, string? Why) Slots((uint R, uint S)[] places, List<StageRead>? own)
    {
        var slots = new Dictionary<uint, int>();
        if (places.Select(p => p.R).Distinct().Count() != places.Length) return (slots, "places");
        var read = (own ?? []).SelectMany(r => r.Statics).Distinct().ToList();
        foreach (var (r, _) in places)
        {
            var at = read.Where(x => x.Register == r).Select(x => (int)x.Slot).Distinct().ToList();
            if (at.Count != 1) return (slots, "places");
            slots[r] = at[0];
        }
        return (slots, null);
    }

    /// <summary>
    /// Gives each read-back stage to the batch pipeline whose numbered slots (from its Start, one
    /// per place) its static samplers fall in. A stage whose shape the game also built is that
    /// pipeline's own ("accepted"); one the game built only in other shapes marks the pipeline
    /// "layout". Stages no pipeline's slots name, or the game never built, are only counted.
    /// </summary>
    public static (Dictionary<int, List<StageRead>> Own, Dictionary<int, string> Why) Attribute(
        List<(int Start, (uint R, uint S)[] Places)> batch, List<StageRead> readBack,
        IReadOnlyDictionary<string, List<StageRead>> game, Dictionary<string, int> counts, Action<StageRead, int, string> row)
    {
        var own = new Dictionary<int, List<StageRead>>();
        var why = new Dictionary<int, string>();
        foreach (var r in readBack)
        {
            var ks = r.Statics.Select(s => batch.FindIndex(b => s.Slot >= b.Start && s.Slot < b.Start + b.Places.Length)).Distinct().ToList();
            if (ks is not [var k] || k < 0) { Count(counts, "readBack.unattributed", 1); continue; }
            if (!game.TryGetValue(r.StageId, out var builds) || builds.Count == 0) { Count(counts, "readBack.notInGame", 1); continue; }
            if (builds.Any(g => g.Shape.AsSpan().SequenceEqual(r.Shape)))
            {
                (own.TryGetValue(k, out var list) ? list : own[k] = []).Add(r);
                Count(counts, "readBack.accepted", 1);
                row(r, k, "accepted");
            }
            else
            {
                why[k] = "layout";
                Count(counts, "readBack.layout", 1);
                row(r, k, "layout");
            }
        }
        return (own, why);
    }

    /// <summary>
    /// The stages a D3D12 shader cache file (*.dxcache) holds. Its values are the GPU vendor's own
    /// compiled records, whose layout isn't known here: null, read as a pass that left nothing.
    /// </summary>
    public static IEnumerable<StageRead>? ReadDb(string dxcachePath) => null;
}
