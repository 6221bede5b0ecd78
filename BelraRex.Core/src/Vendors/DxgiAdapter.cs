namespace BelraRex.Core.Vendors;

/// <summary>One GPU DXGI enumerates on this machine.</summary>
public sealed record DxgiAdapter(GpuInfo Gpu, uint DeviceId, uint SubSysId, uint Driver = 0);
