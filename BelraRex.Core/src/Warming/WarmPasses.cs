using BelraRex.Core.Planning;

namespace BelraRex.Core.Warming;

/// <summary>
/// The items of a D3D12 work folder's record databases, by the pass of the warm that compiles
/// them: the items recorded (<see cref="Planner.IsItem"/>), then the planned ones; then the D3D11
/// pipelines. This is the order the warming child counts its items in.
/// </summary>
public static class WarmPasses
{
    /// <summary>The record databases of a work folder: what was recorded, then what was generated.</summary>
    public static readonly string[] Databases = [D3D12Planner.WorkFile, D3D12Planner.GeneratedFile];

    /// <summary>
    /// Each set's item keys; a recorded item once, where it first turns up. A database that isn't
    /// there counts no items; one that can't be read throws IOException or
    /// UnauthorizedAccessException.
    /// </summary>
    public static (List<string> D3D12, List<string> D3D11) ItemSets(string workDir)
    {
        var recorded = new List<string>();
        var planned = new List<string>();
        var d3d11 = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var db in Databases.Select(d => Path.Combine(workDir, d)).Where(File.Exists))
            foreach (var r in PsoDb.Read(db))
            {
                if (r.Tag is '1' or '2' or '3') d3d11.Add(r.Key);
                else if (r.Tag == 'P') planned.Add(r.Key);
                else if (Planner.IsItem(r.Tag) && r.Tag != 'D' && seen.Add(r.Key)) recorded.Add(r.Key);
            }
        return ([.. recorded, .. planned], d3d11);
    }
}
