namespace BelraRex.Core;

/// <summary>The app's side of one GPU family: its GPU, its caps and its driver's shader cache.</summary>
public interface IGpuVendorBackend
{
    GpuVendor Vendor { get; }

    GpuInfo Gpu { get; }

    VendorCaps Caps { get; }

    /// <summary>What the driver's shader cache takes on disk now.</summary>
    CacheUsage GetCacheUsage();

    /// <summary>The driver's shader cache limit.</summary>
    CacheLimit GetCacheLimit();
}
