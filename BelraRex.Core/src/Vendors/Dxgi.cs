/*
 * Lists the machine's hardware GPUs by creating a DXGI factory, walking its adapters through raw
 * COM vtable calls, and turning each adapter's description and driver version into a DxgiAdapter.
 * Each adapter taken in the loop is released in a finally, even when it is skipped, and the
 * factory is released after the loop. A factory that can't be created yields an empty list.
 */
using System.Runtime.InteropServices;

namespace BelraRex.Core.Vendors;

/// <summary>The GPUs DXGI enumerates on Windows, software adapters left out.</summary>
internal static unsafe class Dxgi
{
    private static readonly Guid Factory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Device = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private const uint SoftwareAdapter = 2;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    [StructLayout(LayoutKind.Sequential)]
    private struct Desc1
    {
        /// <summary>
        /// Field order and sizes must stay as DXGI_ADAPTER_DESC1 lays them out, since GetDesc1
        /// writes this struct through a pointer; the description is 128 UTF-16 characters.
        /// </summary>
        public fixed char Description[128];
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    public static List<DxgiAdapter> Adapters()
    {
        var all = new List<DxgiAdapter>();
        if (CreateDXGIFactory1(Factory1, out var factory) < 0) return all;
        try
        {
            // IDXGIFactory1::EnumAdapters1 (slot 12) fails with DXGI_ERROR_NOT_FOUND past the last one.
            nint adapter;
            // The loop ends at the first failing HRESULT; a failed index never enters the try, so
            // nothing is released for it.
            for (uint i = 0; ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, 12))(factory, i, &adapter) >= 0; i++)
            {
                try
                {
                    Desc1 d;
                    // IDXGIAdapter1::GetDesc1 (slot 10).
                    if (((delegate* unmanaged[Stdcall]<nint, Desc1*, int>)Slot(adapter, 10))(adapter, &d) < 0
                        || (d.Flags & SoftwareAdapter) != 0) continue;
                    // IDXGIAdapter::CheckInterfaceSupport (slot 9) with IDXGIDevice gives the user-mode
                    // driver's version, four 16-bit parts.
                    long umd = 0;
                    // The Guid is copied to a local because a static readonly field's address
                    // can't be taken without pinning.
                    var device = Device;
                    var version = ((delegate* unmanaged[Stdcall]<nint, Guid*, long*, int>)Slot(adapter, 9))(adapter, &device, &umd) >= 0
                        ? $"{(umd >> 48) & 0xFFFF}.{(umd >> 32) & 0xFFFF}.{(umd >> 16) & 0xFFFF}.{umd & 0xFFFF}" : "";
                    // This reads the fixed buffer up to its first null character.
                    var name = new string(d.Description);
                    all.Add(new DxgiAdapter(new GpuInfo(GpuBackends.VendorOf(d.VendorId), name, version, (long)d.DedicatedVideoMemory),
                        d.DeviceId, d.SubSysId));
                }
                finally { Release(adapter); }
            }
        }
        finally { Release(factory); }
        return all;
    }

    /// <summary>
    /// A COM object's first pointer-sized word points to its vtable, which slot indexes.
    /// </summary>
    private static nint Slot(nint com, int slot) => (*(nint**)com)[slot];

    /// <summary>
    /// Slot 2 is IUnknown::Release.
    /// </summary>
    private static void Release(nint com) => ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(com, 2))(com);
}
