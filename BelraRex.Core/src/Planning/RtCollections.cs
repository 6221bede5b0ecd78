using System.Buffers.Binary;

namespace BelraRex.Core.Planning;

/// <summary>
/// Ray-tracing collections ('Y' items): a state object built from one DXIL library with a global
/// root signature and the local ones of its ray-generation and other shaders.
/// </summary>
public static class RtCollections
{
    /// <summary>What a collection is built from; absent parts are the all-zero SHA1.</summary>
    public sealed record Item(string Library, string Global, string LocalRayGen, string LocalOther);

    /// <summary>A 'Y' payload: the library's, the global and the two local root signatures' SHA1s.
    /// Throws ArgumentException for any other length.</summary>
    public static Item ParseItem(byte[] payload)
    {
        if (payload.Length != 80) throw new ArgumentException("ray-tracing collection of the wrong length");
        string At(int i) => PsoDb.Hex(payload.AsSpan(20 * i, 20));
        return new(At(0), At(1), At(2), At(3));
    }

    /// <summary>
    /// The NV extension states collections lack: a collection compiles with the state its library
    /// was recorded with, so each 'Y' item whose library has an 'N' state and that has none of its
    /// own gets a copy of it, aimed at the collection.
    /// </summary>
    public static IEnumerable<PsoDb.Rec> OptionFixes(List<PsoDb.Rec> rows)
    {
        var nv = new Dictionary<string, byte[]>();
        foreach (var r in rows)
            if (r.Tag == 'N' && r.Payload.Length == 36) nv[PsoDb.Hex(r.Payload.AsSpan(0, 20))] = r.Payload;
        foreach (var r in rows.Where(r => r.Tag == 'Y' && r.Payload.Length == 80).DistinctBy(r => r.Key))
        {
            if (nv.ContainsKey(r.Key) || !nv.TryGetValue(ParseItem(r.Payload).Library, out var state)) continue;
            var fix = (byte[])state.Clone();
            Convert.FromHexString(r.Key).CopyTo(fix, 0);
            yield return new('N', fix);
        }
    }
}
