namespace BelraRex.Core.Planning;

/// The per-game decisions riding beside <see cref="VendorCaps"/>.
/// <para>
/// Probed <c>caps</c> answer what the GPU measured; the decisions here rest on
/// captures per vendor. A vendor whose caps show no per-stage cache is
/// <b>visibly unmapped</b>: <see cref="For"/> returns <c>null</c> instead of
/// handing out a policy measured on someone else's GPU.
/// </para>
public sealed record UnitPolicy(
    string Name,
    bool ReadLayout,
    bool Topology,
    bool NextStage,
    bool ExportShape,
    uint FreeRsFlags,
    bool PartnerReads = false,
    UvClampLayouts UvClamp = UvClampLayouts.None,
    bool ExactExport = false)
{
    /// The state flags denied before export.
    public const uint DenyFlags = 830u;

    /// <summary>
    /// Only the caps decide the policy. Returns null when no policy applies, so callers must treat
    /// null as "refuse to act" rather than fall back to a default.
    /// </summary>
    public static UnitPolicy? For(VendorCaps caps)
    {
        // Without a per-stage cache the vendor counts as unmapped; this check runs before the
        // profile match, so even an "intel-1" profile gets null here.
        if (!caps.PerStageCache) return null;
        // Any profile other than "intel-1" is split on the state-independent flag alone: a
        // state-independent cache gets Nvidia, anything else gets Amd.
        return caps.Profile switch
        {
            "intel-1" => Intel,
            _ => caps.StateIndependentCache ? Nvidia : Amd,
        };
    }

    // AMD: layouts, topology, next stage and dispatch shape are all handled,
    // state is denied before export, partner reads are on, and the UV clamp is
    // recorded per unit and layout.
    public static readonly UnitPolicy Amd = new(
        "amd", ReadLayout: true, Topology: true, NextStage: true, ExportShape: true,
        FreeRsFlags: DenyFlags,
        PartnerReads: true, UvClamp: UvClampLayouts.Recorded);

    // NVIDIA: the cache is state-independent, so nothing is diverted, no state
    // is denied and no clamp applies.
    public static readonly UnitPolicy Nvidia = new(
        "nvidia", ReadLayout: false, Topology: false, NextStage: false, ExportShape: false,
        FreeRsFlags: 0u);

    // Intel: next stage and export shape are handled without denying state,
    // with partner reads, no clamp and an exact export.
    public static readonly UnitPolicy Intel = new(
        "intel", ReadLayout: false, Topology: false, NextStage: true, ExportShape: true,
        FreeRsFlags: 0u, PartnerReads: true, ExactExport: true);
}
