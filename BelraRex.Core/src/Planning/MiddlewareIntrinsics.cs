using BelraRex.Core.Carved;

namespace BelraRex.Core.Planning;

/// <summary>What a middleware DLL's shader containers ask of the GPU beyond D3D12.</summary>
public static class Middleware
{
    /// <summary>The register space AMD's shader intrinsics (AGS) bind their dummy UAV in.</summary>
    public const uint AmdIntrinsicsSpace = 0x7FFF0ADE;

    /// <summary>
    /// Whether a container uses AMD shader intrinsics: its PSV0 binds a range in the intrinsics'
    /// register space. A container without PSV0 (or not a container) doesn't.
    /// </summary>
    public static bool UsesAmdIntrinsics(byte[] container)
        => Dxbc.PsvBindings(container)?.Any(b => b.Item2 == AmdIntrinsicsSpace) == true;
}
