namespace BelraRex.Core.App;

/// <summary>
/// Used to split cache folders by why each may or may not still be needed.
/// </summary>
public enum CacheGroupKind { Installed, Uninstalled, OldDriver, OldBuild, OtherVendor, Unattributed }
