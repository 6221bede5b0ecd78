using System.Buffers.Binary;
namespace BelraRex.Core.CryEngine;
public sealed record CrySampler(
    uint Filter, uint U, uint V, uint W, float Bias, uint Aniso, uint Compare, uint Border,
    float MinLod, float MaxLod)
{
    public byte[] Desc(uint register, uint space, uint visibility)
    {
        // Field order fixes the record layout: the ten sampler fields, then register, space and
        // visibility. Floats go in as their raw IEEE bits, not converted values.
        uint[] s = [Filter, U, V, W, BitConverter.SingleToUInt32Bits(Bias),
            Aniso, Compare, Border, BitConverter.SingleToUInt32Bits(MinLod),
            BitConverter.SingleToUInt32Bits(MaxLod), register, space, visibility];
        // Thirteen 4-byte words give the 52-byte record. Each word lands at offset i * 4,
        // little-endian.
        var a = new byte[sizeof(uint) * 13];
        for (int i = 0; i < s.Length; ++i) BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(i * 4), s[i]);
        return a;
    }

    // The sampler sweep's candidate set. Every filter that is not anisotropic has its aniso set
    // to 1, and duplicates are then dropped. D3D11_FILTER: MIN_MAG_MIP_LINEAR 0x15,
    // MIN_MAG_LINEAR_MIP_POINT 0x14, MIN_MAG_MIP_POINT 0, ANISOTROPIC 0x55,
    // COMPARISON_MIN_MAG_MIP_LINEAR 0x95, COMPARISON_MIN_MAG_LINEAR_MIP_POINT 0x94,
    // COMPARISON_MIN_MAG_MIP_POINT 0x80.
    public static List<CrySampler> Candidates() =>
        Unmerged().Select(Merged).Distinct().ToList();
    /// <summary>
    /// Only filters with bit 0x40 set keep their aniso value. Of the codes here, only 0x55 has it,
    /// so 0x15 at aniso 16 becomes 0x15 at aniso 1.
    /// </summary>
    public static CrySampler Merged(CrySampler s) => (s.Filter & 0x40) != 0 ? s : s with { Aniso = 1 };
    public static List<CrySampler> Unmerged()
    {
        // Record equality compares values, so after merging, Distinct in Candidates removes the
        // aniso 16 copies of the plain filters. That is 18 of the 36 built in the first loop.
        List<CrySampler> o = [];
        // One address mode on all three axes, together with its border color.
        (uint W, uint Border)[] clamp = [(1, 0), (3, 0), (2, 0), (4, 0), (4, 1), (4, 2)];
        // Linear, linear with point mip, and point, each at aniso 1 and 16.
        foreach (uint f in (uint[])[0x15, 0x14, 0x00])
        foreach (uint aniso in (uint[])[1, 16])
        {
            foreach (var (w, border) in clamp) o.Add(new CrySampler(f, w, w, w, 0, aniso, 1, border, 0, float.MaxValue));
        }
        // Anisotropic at 16, 8, 4 and 2.
        foreach (uint aniso in (uint[])[16, 8, 4, 2])
        foreach (var (w, border) in clamp) o.Add(new CrySampler(0x55, w, w, w, 0, aniso, 1, border, 0, float.MaxValue));
        foreach (uint f in (uint[])[0x95, 0x94, 0x80])
        foreach (uint cmp in (uint[])[4, 2, 7, 5])
        // The comparison filters under LESS_EQUAL, LESS, GREATER_EQUAL and GREATER, on clamp and
        // border addressing only.
        foreach (var (w, border) in clamp.Where(a => a.W is 3 or 4))
            o.Add(new CrySampler(f, w, w, w, 0, 1, cmp, border, 0, float.MaxValue));
        // The same filters across mixed address modes with border color 1. MIRROR_ONCE is left out.
        (uint, uint)[] axes = [(1, 1), (3, 3), (2, 2), (4, 4), (1, 3), (3, 1)];
        foreach (uint f in (uint[])[0x15, 0x14, 0x00])
        foreach (float maxLod in (float[])[100f, 0f])
            Tri(f, 1, 8, maxLod);
        foreach (uint aniso in (uint[])[16, 8, 4, 2])
            Tri(0x55, aniso, 8, 100f);
        foreach (uint f in (uint[])[0x95, 0x94, 0x80])
        foreach (float maxLod in (float[])[100f, 0f])
            Tri(f, 1, 2, maxLod);
        return o;

        // (filter, aniso, comparison, maxLod) swept across the address pairs: U and V take the
        // first mode, W the second.
        void Tri(uint filter, uint aniso, uint cmp, float maxLod)
        {
            // The first element of each pair fills both U and V, and the second fills W. For
            // example, (1, 3) gives U=1, V=1, W=3.
            foreach (var (u, v) in axes)
                o.Add(new CrySampler(filter, u, u, v, 0, aniso, cmp, 1, 0, maxLod));
        }
    }

    // The sweep's per-field probes: each flips one field to an alternative value.
    public static IEnumerable<(string field, CrySampler s)> FieldVariants(CrySampler s) =>
    [
        ("compare", s with { Compare = s.Compare == 8 ? 1u : 8u }),
        ("maxLod", s with { MaxLod = s.MaxLod == float.MaxValue ? 100f : float.MaxValue }),
        ("border", s with { Border = s.Border == 0 ? 1u : 0u }),
        ("aniso", s with { Aniso = s.Aniso == 16 ? 1u : 16u }),
        ("bias", s with { Bias = s.Bias == 0 ? .5f : 0f }),
        ("addressW", s with { W = s.W == 1 ? 3u : 1u }),
    ];
}
