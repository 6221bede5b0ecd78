namespace BelraRex.Core;

/// <summary>
/// What a GPU vendor's driver does with shader caches, under the profile its bytes are named by.
/// The planners read the members under their own names; each of those stands for the constructor
/// argument at the same place.
/// </summary>
public sealed class VendorCaps(string profile, bool featuresVerified, bool launcherCaches, bool ownsIndex,
    bool ownsTelemetryFlush, RtCacheGranularity rtCacheGranularity, bool stateSharingMeasurable, long? lowWatermark,
    string vramReportingSemantics, long? installBilledUsage, long? fullestCacheBytes, long? telemetryBytes)
{
    public string Profile { get; } = profile;
    public bool FeaturesVerified { get; } = featuresVerified;
    public bool LauncherCaches { get; } = launcherCaches;
    public bool OwnsIndex { get; } = ownsIndex;
    public bool OwnsTelemetryFlush { get; } = ownsTelemetryFlush;
    public RtCacheGranularity RtCacheGranularity { get; } = rtCacheGranularity;
    public bool StateSharingMeasurable { get; } = stateSharingMeasurable;
    public long? LowWatermark { get; } = lowWatermark;
    public string VramReportingSemantics { get; } = vramReportingSemantics;
    public long? InstallBilledUsage { get; } = installBilledUsage;
    public long? FullestCacheBytes { get; } = fullestCacheBytes;
    public long? TelemetryBytes { get; } = telemetryBytes;

    /// <summary>The driver keeps a cache per shader stage, indexed by itself.</summary>
    public bool PerStageCache => OwnsIndex;

    /// <summary>The driver's cache entries don't depend on pipeline state.</summary>
    public bool StateIndependentCache => StateSharingMeasurable;

    /// <summary>How the Vulkan cache is keyed (<c>"app-name"</c> or <c>"content"</c>).</summary>
    public string VulkanKey => VramReportingSemantics;

    /// <summary>The size the driver caps one game's cache at; <c>null</c> where it has no such cap.</summary>
    public long? PerGameCacheCap => LowWatermark;

    /// <summary>The bytes a Vulkan warm may fill; <c>null</c> for no budget.</summary>
    public long? VulkanCacheCap => FullestCacheBytes;
}
