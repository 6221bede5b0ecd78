namespace BelraRex.Core.Vendors;

/// <summary>
/// The backend of one GPU family: the adapter picked, its vendor profile's caps, and what the
/// driver's shader cache takes on disk (<paramref name="usage"/>) against its limit.
/// </summary>
public class VendorBackend(DxgiAdapter adapter, VendorCaps caps, Func<long> usage, long? limit) : IGpuVendorBackend
{
    /// <summary>The adapter as the OS reported it, with the Vulkan driver where it is known.</summary>
    public DxgiAdapter Adapter { get; } = adapter;

    public GpuVendor Vendor => Adapter.Gpu.Vendor;

    public GpuInfo Gpu => Adapter.Gpu;

    public VendorCaps Caps { get; } = caps;

    public CacheUsage GetCacheUsage() => new(usage());

    public CacheLimit GetCacheLimit() => new(limit);
}

/// <summary>AMD on Windows, over the driver's DXC cache.</summary>
public sealed class AmdBackend(DxgiAdapter adapter, VendorCaps caps, AmdAppCache cache)
    : VendorBackend(adapter, caps, () => cache.DxcBytes() ?? 0, null)
{
    public AmdAppCache AppCache { get; } = cache;
}
