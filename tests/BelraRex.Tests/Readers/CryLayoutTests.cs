using System.Text;
using BelraRex.Core.Carved;
using BelraRex.Core.CryEngine;
using BelraRex.Core.Planning;
using static BelraRex.Tests.Readers.Installs;

namespace BelraRex.Tests.Readers;

public class CryLayoutTests
{
    private static byte[] F(ushort id, byte[] body) => [(byte)id, (byte)(id >> 8), (byte)body.Length, .. body];
    private static byte[] List(params byte[][] items) => [(byte)items.Length, .. items.SelectMany(i => F(1, i))];

    /// <summary>A binding: its bind point (type, register, stages, flags) and its resource handle.</summary>
    private static byte[] Binding(byte type, byte flags, ushort stages) =>
    [
        .. F(11985, [.. F(64715, [0, 0, 0, 0]), .. F(34183, [(byte)stages, 0]), .. F(53197, [0]), .. F(41821, [type]), .. F(24057, [flags])]),
        .. F(30568, F(12997, new byte[8])),
    ];

    private static byte[] Slot(byte index, byte kind, params byte[][] bindings) =>
        [.. F(11985, [.. F(16696, [index]), .. F(41821, [kind])]), .. F(30568, List(bindings))];

    /// <summary>A record of the layout cache: the 32-byte header with its key and body length, the body, a newline.</summary>
    private static byte[] Record(ulong key, byte[] body) =>
        [.. Encoding.ASCII.GetBytes($"0000 {key:x16} 0000 {body.Length:x4}|"), .. body, (byte)'\n'];

    [Fact]
    public void LayoutsReadFromTheShaderCachePakBuildTheirRootSignatures()
    {
        using var home = new TempHome();
        var dir = Path.Combine(home.Root, "game");
        // Layout 1: a root CBV for the vertex stage, then a table of an SRV and a sampler for the pixel stage.
        var good = F(15407, List(Slot(0, 0, Binding(0, 2, 1)), Slot(1, 2, Binding(1, 0, 2), Binding(2, 0, 2))));
        // Layout 2: an inline slot with two bindings, which no root parameter can carry.
        var bad = F(15407, List(Slot(0, 0, Binding(0, 2, 1), Binding(0, 2, 1))));
        File(dir, "Engine/ShaderCache.pak", Zip((CryLayouts.Entry, [.. Record(1, good), .. Record(2, bad), .. Record(1, bad)])));

        var layouts = CryLayouts.Read(dir);
        Assert.Equal([1ul, 2ul], layouts.Keys.Order());
        var l = layouts[1];
        Assert.Equal([(0, 0), (1, 2)], l.Slots.Select(s => ((int)s.Index, (int)s.Kind)));

        var rs = CryRootSig.For(1, layouts);
        Assert.Null(rs.Reason);
        Assert.True(Dxbc.RootSignatureValid(rs.Bytes!));
        Assert.Equal([new(2, 0, 0, 0, 1), new(0, 1, 0, 0, 5), new(3, 1, 1, 1, 5)], RootSig.Parse(rs.Bytes!).All);
        Assert.Equal([(1u, 1u)], CryRootSig.StaticPlaces(l));

        var refused = CryRootSig.For(2, layouts);
        Assert.Null(refused.Bytes);
        Assert.Equal("layout 0000000000000002: inline slot 0 has 2 bindings", refused.Reason);
        Assert.Equal("layout 0000000000000003 is neither shipped nor rebuilt", CryRootSig.For(3, layouts).Reason);
    }

    [Fact]
    public void ASecondRecordOfOneKeyKeepsTheFirstAndIsReported()
    {
        var rejected = new List<string>();
        var body = F(15407, List(Slot(0, 3, Binding(0, 2, 1))));
        var layouts = CryLayouts.Parse([.. Record(7, body), .. Record(7, body)], rejected);
        Assert.Single(layouts);
        Assert.Equal(["0000000000000007: key twice"], rejected);
    }
}
