namespace BelraRex.Core.Northlight;

/// <summary>
/// Linkage between the stages of a program the readers found side by side in an archive.
/// </summary>
public static class NorthlightReader
{
    /// <summary>
    /// Whether a vertex shader's outputs feed a pixel shader's inputs: every input the rasterizer
    /// doesn't make itself (primitive id, front face, sample index) must be written by the vertex
    /// shader under the same semantic and index, in the same register, and a plain one as the same
    /// component type. Null when the stages aren't a vertex shader followed by a pixel shader.
    /// </summary>
    public static bool? Feeds(IReadOnlyList<ShaderInfo> stages)
    {
        if (stages is not [{ Stage: Stage.Vertex } vs, { Stage: Stage.Pixel } ps]) return null;
        var written = vs.Outputs.ToLookup(o => (o.Semantic.ToUpperInvariant(), o.Index));
        return ps.Inputs.Where(i => i.SysValue is not (7 or 9 or 10)).All(i => written[(i.Semantic.ToUpperInvariant(), i.Index)]
            .Any(o => o.Register == i.Register && (i.SysValue != 0 || o.CompType == i.CompType)));
    }
}
