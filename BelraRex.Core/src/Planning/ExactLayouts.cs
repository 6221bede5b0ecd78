using static BelraRex.Core.Planning.PsoDb;

namespace BelraRex.Core.Planning;

/// <summary>
/// Input layouts made exact: appended elements given their offsets, and a layout cut to what a
/// vertex shader's input signature declares.
/// </summary>
public static class ExactLayouts
{
    /// <summary>
    /// The layout with every appended element (Offset uint.MaxValue) placed right after the one
    /// before it in its slot. One that follows an element of a format of unknown size keeps
    /// uint.MaxValue.
    /// </summary>
    public static List<LayoutElem> Explicit(List<LayoutElem> layout)
    {
        var end = new Dictionary<uint, uint>();
        var exact = new List<LayoutElem>(layout.Count);
        foreach (var e in layout)
        {
            var x = e;
            if (x.Offset == uint.MaxValue && end.TryGetValue(x.Slot, out uint at) && at != uint.MaxValue) x.Offset = at;
            else if (x.Offset == uint.MaxValue && !end.ContainsKey(x.Slot)) x.Offset = 0;
            int size = FormatSize(x.Format);
            end[x.Slot] = x.Offset == uint.MaxValue || size == 0 ? uint.MaxValue : x.Offset + (uint)size;
            exact.Add(x);
        }
        return exact;
    }

    /// <summary>
    /// The elements of the layout the vertex shader declares as inputs (system values aside), in
    /// layout order, with their offsets made explicit; the first of two with one semantic and
    /// index.
    /// </summary>
    public static List<LayoutElem> ReadLayout(IReadOnlyList<LayoutElem> layout, ShaderInfo vs)
    {
        var inputs = vs.Inputs.Where(i => i.SysValue == 0).Select(i => (i.Semantic.ToUpperInvariant(), i.Index)).ToHashSet();
        return Explicit([.. layout]).Where(e => inputs.Remove((e.Semantic.ToUpperInvariant(), e.Index))).ToList();
    }

    /// <summary>
    /// The component type a DXGI format reads as, in D3D register component terms: 1 uint, 2 sint,
    /// 3 float (norm formats included); 0 for a typeless or unknown format.
    /// </summary>
    public static uint CompClass(uint format) => Formats.TryGetValue(format, out var f) ? f.Class : 0;

    /// <summary>The bytes one element of a DXGI format takes; 0 for an unknown format.</summary>
    public static int FormatSize(uint format) => Formats.TryGetValue(format, out var f) ? f.Size : 0;

    private const uint T = 0, U = 1, S = 2, F = 3;

    // DXGI_FORMAT values with their sizes and component types; the block-compressed and video
    // formats are not vertex formats and are left out.
    private static readonly Dictionary<uint, (int Size, uint Class)> Formats = new()
    {
        [1] = (16, T), [2] = (16, F), [3] = (16, U), [4] = (16, S),
        [5] = (12, T), [6] = (12, F), [7] = (12, U), [8] = (12, S),
        [9] = (8, T), [10] = (8, F), [11] = (8, F), [12] = (8, U), [13] = (8, F), [14] = (8, S),
        [15] = (8, T), [16] = (8, F), [17] = (8, U), [18] = (8, S),
        [19] = (8, T), [20] = (8, F), [21] = (8, F), [22] = (8, U),
        [23] = (4, T), [24] = (4, F), [25] = (4, U), [26] = (4, F),
        [27] = (4, T), [28] = (4, F), [29] = (4, F), [30] = (4, U), [31] = (4, F), [32] = (4, S),
        [33] = (4, T), [34] = (4, F), [35] = (4, F), [36] = (4, U), [37] = (4, F), [38] = (4, S),
        [39] = (4, T), [40] = (4, F), [41] = (4, F), [42] = (4, U), [43] = (4, S),
        [44] = (4, T), [45] = (4, F), [46] = (4, F), [47] = (4, U),
        [48] = (2, T), [49] = (2, F), [50] = (2, U), [51] = (2, F), [52] = (2, S),
        [53] = (2, T), [54] = (2, F), [55] = (2, F), [56] = (2, F), [57] = (2, U), [58] = (2, F), [59] = (2, S),
        [60] = (1, T), [61] = (1, F), [62] = (1, U), [63] = (1, F), [64] = (1, S), [65] = (1, F),
        [67] = (4, F), [68] = (4, F), [69] = (4, F),
        [85] = (2, F), [86] = (2, F), [87] = (4, F), [88] = (4, F), [89] = (4, F),
        [90] = (4, T), [91] = (4, F), [92] = (4, T), [93] = (4, F),
        [115] = (2, F),
    };
}
