using System.Buffers.Binary;
using BelraRex.Core;
using BelraRex.Core.Carved;
using BelraRex.Core.Planning;

namespace BelraRex.Tests.Planning;

public class RootSigTests
{
    // A table of 8 SRVs and 2 CBVs for the pixel stage, a sampler table, root constants, a root CBV
    // and a root UAV, version 1.1 with explicit offsets.
    private static readonly RootSig.Desc Desc = new(0x1, [
        [0, 5, 0, 8, 0, 0, 0, 0, 2, 2, 4, 0, 0, 8],
        [0, 0, 3, 4, 0, 0, 0, 0],
        [1, 0, 1, 0, 4],
        [2, 1, 0, 1, 0],
        [4, 0, 2, 0, 0],
    ], RangeOffsets: true);

    private static byte[] Sampler(uint register, uint visibility)
    {
        var s = new byte[52];
        uint[] words = [0x15, 1, 1, 1, 0, 16, 0, 0, 0, 0x7F7FFFFF, register, 0, visibility];
        for (int i = 0; i < 13; i++) BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(4 * i), words[i]);
        return s;
    }

    private static ShaderInfo Shader(Stage stage, params Binding[] bindings)
        => new("sha", stage, [], [], bindings, new ResourceCounts(0, 0, 0, 0, 0));

    [Fact]
    public void ASerializedRootSignatureIsAChecksummedContainerThatParsesBack()
    {
        var c = RootSig.Serialize(Desc, Sampler(3, 5));
        Assert.True(Dxbc.IsRootSignatureOnly(c));
        Assert.True(Dxbc.RootSignatureValid(c));
        Assert.Equal(DxbcChecksum.Compute(c.AsSpan(20)), c[4..20]);
        Assert.Equal(c, RootSig.Serialize(Desc, Sampler(3, 5)));

        var ranges = RootSig.Parse(c);
        Assert.Equal(0x1u, ranges.Flags);
        Assert.Equal([
            new(0, 0, 0, 7, 5), new(2, 0, 4, 5, 5),  // the pixel table's SRVs and CBVs
            new(3, 0, 0, 3, 0),                        // the sampler table
            new(2, 0, 1, 1, 0),                        // root constants at b1
            new(2, 1, 0, 0, 1),                        // the vertex stage's root CBV at b0 space1
            new(1, 0, 2, 2, 0),                        // a root UAV at u2
            new(3, 0, 3, 3, 5),                        // the static sampler
        ], ranges.All);
    }

    [Fact]
    public void Version1_0LeavesOutFlagsAndAppendsRanges()
    {
        var c = RootSig.Serialize(new RootSig.Desc(0, [[0, 0, 0, 1, 0, 0], [2, 0, 0, 0, 7]], Version10: true), []);
        var rts0 = Dxbc.Part(c, "RTS0"u8).ToArray();
        uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(rts0.AsSpan(at));
        Assert.Equal(1u, U(0));
        // Header, two parameter headers, the table (count, offset, one 20-byte range), the root CBV.
        Assert.Equal(24u, U(8));
        Assert.Equal((uint)rts0.Length, U(16));
        Assert.Equal(24 + 24 + 8 + 20 + 8, rts0.Length);
        Assert.Equal(uint.MaxValue, U(24 + 24 + 8 + 16));
    }

    [Fact]
    public void RowsTheSerializedFormCannotCarryAreRefused()
    {
        Assert.Throws<RootSig.SerializeException>(() => RootSig.Serialize(new RootSig.Desc(0, [[0, 0, 0, 1, 0, 0, 0, 3, 1, 0, 0, 0]]), []));
        Assert.Throws<RootSig.SerializeException>(() => RootSig.Serialize(new RootSig.Desc(0, [[5, 0, 0, 0, 0]]), []));
        Assert.Throws<RootSig.SerializeException>(() => RootSig.Serialize(Desc, new byte[40]));
    }

    [Fact]
    public void UncoveredNamesTheFirstBindingNoVisibleRangeCovers()
    {
        var ranges = RootSig.Parse(RootSig.Serialize(Desc, Sampler(3, 5)));
        Assert.Null(RootSig.Uncovered(ranges, Stage.Pixel, Shader(Stage.Pixel, new Binding(0, 0, 0, 8), new Binding(2, 0, 5, 1), new Binding(3, 0, 3, 1))));
        Assert.Equal("Pixel SRV t9 space0", RootSig.Uncovered(ranges, Stage.Pixel, Shader(Stage.Pixel, new Binding(0, 0, 9, 1))));
        // The pixel table is not the vertex stage's, nor an unbounded range a bounded table's.
        Assert.Equal("Vertex SRV t0 space0", RootSig.Uncovered(ranges, Stage.Vertex, Shader(Stage.Vertex, new Binding(0, 0, 0, 1))));
        Assert.Equal("Pixel SRV t0 space0", RootSig.Uncovered(ranges, Stage.Pixel, Shader(Stage.Pixel, new Binding(0, 0, 0, uint.MaxValue))));
        // A stage the flags deny root access sees nothing.
        var denied = RootSig.Parse(RootSig.Serialize(Desc with { Flags = 0x20 }, []));
        Assert.Equal("Pixel CBV b1 space0", RootSig.Uncovered(denied, Stage.Pixel, Shader(Stage.Pixel, new Binding(2, 0, 1, 1))));
    }

    [Fact]
    public void AStockRuleBuildsASignatureCoveringItsStagesAndRefusesWhatItCannot()
    {
        var rule = new PlanRule("stock", [], new RuleMatch("Unreal"),
            new RootSigRule(new StockRule(["vs", "ps"], 16, 4, ["ps"], TablesWhenUsed: true)));
        var shaders = new Dictionary<Stage, ShaderInfo>
        {
            [Stage.Vertex] = Shader(Stage.Vertex, new Binding(2, 0, 0, 2)),
            [Stage.Pixel] = Shader(Stage.Pixel, new Binding(0, 0, 20, 1), new Binding(3, 0, 0, 2), new Binding(1, 0, 1, 1)),
        };
        uint maxSrvs = RootSig.MaxSrvsFor(rule, shaders.Values);
        Assert.Equal(16u, maxSrvs);
        Assert.Throws<RootSig.SerializeException>(() => RootSig.Build(rule, shaders, true, maxSrvs, false, false));

        var grow = rule with { RootSignature = rule.RootSignature! with { Stock = rule.RootSignature.Stock! with { GrowSrvs = true } } };
        maxSrvs = RootSig.MaxSrvsFor(grow, shaders.Values);
        Assert.Equal(21u, maxSrvs);
        var desc = RootSig.Build(grow, shaders, true, maxSrvs, false, false);
        // Input assembler allowed; hull, domain and geometry denied.
        Assert.Equal(0x1u | 0x4 | 0x8 | 0x10, desc.Flags);
        var ranges = RootSig.Parse(RootSig.Serialize(desc, RootSig.StaticSamplers(grow, new EngineInfo("Unreal", "5.3", "", "D3D12"))));
        foreach (var (stage, shader) in shaders) Assert.Null(RootSig.Uncovered(ranges, stage, shader));
    }
}
