namespace BelraRex.Core;

/// <summary>
/// One GPU of this machine as the OS reports it. <see cref="DedicatedVideoMemory"/> is 0 where it
/// can't be read.
/// </summary>
public sealed record GpuInfo(GpuVendor Vendor, string Name, string DriverVersion, long DedicatedVideoMemory = 0);

/// <summary>The GPU the user picked to compile for, where the machine has more than one.</summary>
public sealed record GpuChoice(string Name, GpuVendor Vendor, uint DeviceId);
