using BelraRex.Core;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.PsoDb;

namespace BelraRex.Tests.Planning;

public class Draws11Tests
{
    private const uint Float3 = 6, Float2 = 16;

    private static ShaderInfo Vs(string sha, params SigElement[] inputs) =>
        new(sha, Stage.Vertex, inputs, [], [], new(0, 0, 0, 0, 0));

    private static SigElement In(string semantic, uint compType = 3, uint sysValue = 0) => new(semantic, 0, 0, sysValue, compType, 0xF, 0x3);

    [Fact]
    public void RecordedDrawsAreReadAgainstTheirShaderAndUndrawnShadersGetGuesses()
    {
        var drawn = Vs(new string('1', 40), In("POSITION"), In("TEXCOORD"), In("SV_VertexID", 1, 6));
        var undrawn = Vs(new string('2', 40), In("position"), In("TEXCOORD"));
        var unfit = Vs(new string('3', 40), In("BLENDINDICES", 1));
        var shaders = new[] { drawn, undrawn, unfit }.ToDictionary(s => s.Sha1);
        var appended = new List<LayoutElem>
        {
            new("POSITION", 0, Float3, uint.MaxValue, 0, 0, 0),
            new("NORMAL", 0, Float3, uint.MaxValue, 0, 0, 0),
            new("TEXCOORD", 0, Float2, uint.MaxValue, 0, 0, 0),
        };

        var r = Draws11.Plan([new(drawn.Sha1, Zero, Zero, Zero, Draws11.TriangleList, true, appended)], shaders.GetValueOrDefault, shaders.Keys);

        Assert.Equal((1, 1, 1), (r.Exact, r.Projected, r.VssProjected));
        Assert.Equal(2, r.Items.Count);
        // NORMAL is not among the shader's inputs, but still moves TEXCOORD past itself.
        Assert.Equal([("POSITION", 0u), ("TEXCOORD", 24u)], r.Items[0].Layout.Select(e => (e.Semantic, e.Offset)));
        Assert.Equal(undrawn.Sha1, r.Items[1].Vs);
        Assert.Equal(r.Items[0].Layout, r.Items[1].Layout);
    }
}
