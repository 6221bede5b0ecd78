namespace BelraRex.Core;

/// <summary>
/// What a GPU vendor's driver does with shader caches, under the profile its bytes are named by.
/// </summary>
public sealed class VendorCaps(string profile, bool featuresVerified, bool launcherCaches, bool perStageCache,
    bool ownsTelemetryFlush, RtCacheGranularity rtCacheGranularity, bool stateIndependentCache, long? perGameCacheCap,
    string vulkanKey, long? installBilledUsage, long? vulkanCacheCap, long? telemetryBytes)
{
    public string Profile { get; } = profile;
    public bool FeaturesVerified { get; } = featuresVerified;
    public bool LauncherCaches { get; } = launcherCaches;
    /// <summary>The driver keeps a cache per shader stage, indexed by itself.</summary>
    public bool PerStageCache { get; } = perStageCache;
    public bool OwnsTelemetryFlush { get; } = ownsTelemetryFlush;
    public RtCacheGranularity RtCacheGranularity { get; } = rtCacheGranularity;
    /// <summary>The driver's cache entries don't depend on pipeline state.</summary>
    public bool StateIndependentCache { get; } = stateIndependentCache;
    /// <summary>The size the driver caps one game's cache at; <c>null</c> where it has no such cap.</summary>
    public long? PerGameCacheCap { get; } = perGameCacheCap;
    /// <summary>How the Vulkan cache is keyed (<c>"app-name"</c> or <c>"content"</c>).</summary>
    public string VulkanKey { get; } = vulkanKey;
    public long? InstallBilledUsage { get; } = installBilledUsage;
    /// <summary>The bytes a Vulkan warm may fill; <c>null</c> for no budget.</summary>
    public long? VulkanCacheCap { get; } = vulkanCacheCap;
    public long? TelemetryBytes { get; } = telemetryBytes;
}
