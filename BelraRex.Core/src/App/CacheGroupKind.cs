namespace BelraRex.Core.App;

/// <summary>
/// Used to split cache folders by why each may or may not still be needed.
/// NvCache is the NVIDIA driver's own cache, shown as one row; the rest of the second list are the
/// window's names for the first.
/// </summary>
public enum CacheGroupKind
{
    Installed, Uninstalled, OldDriver, OldBuild, OtherVendor, Unattributed, NvCache,
    Compiled = Installed, GameShader = Uninstalled, OldGpuDriver = OldDriver, Advanced = OldBuild, OtherGpu = OtherVendor, Others = Unattributed,
}
