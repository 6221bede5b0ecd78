using System.Globalization;
using BelraRex.Core.Games;

namespace BelraRex.Core.Vendors;

/// <summary>
/// Picks the backend for this machine's GPU from what the OS reports: on Linux the cards of
/// <c>/sys/class/drm</c> and NVIDIA's <c>/proc/driver/nvidia</c>, on Windows DXGI.
/// </summary>
public static class GpuBackends
{
    /// <summary>Windows profiles; Intel's name is the one the planners know.</summary>
    public static VendorCaps AmdCaps { get; } = new("amd-1", true, false, perStageCache: true, false,
        RtCacheGranularity.WholeObject, stateIndependentCache: false, null, "content", null, null, null);
    public static VendorCaps NvidiaCaps { get; } = new("nvidia-1", true, false, perStageCache: true, false,
        RtCacheGranularity.WholeObject, stateIndependentCache: true, null, "app-name", null, null, null);
    public static VendorCaps IntelCaps { get; } = new("intel-1", true, false, perStageCache: true, false,
        RtCacheGranularity.WholeObject, stateIndependentCache: false, null, "content", null, null, null);

    /// <summary>
    /// A Windows GPU of no vendor the app knows, or none: no per-stage cache, so the planners
    /// leave it unmapped and refuse it.
    /// </summary>
    public static VendorCaps Unmapped { get; } = new("none", false, false, false, false,
        RtCacheGranularity.WholeObject, false, null, "content", null, null, null);

    /// <summary>
    /// The vendor whose own driver runs the GPU; <see cref="GpuVendor.Unknown"/> under Mesa, whose
    /// drivers are no vendor's own.
    /// </summary>
    public static GpuVendor OwnDriver(this IGpuVendorBackend backend) =>
        MesaLinux.Is(backend.Caps) ? GpuVendor.Unknown : backend.Vendor;

    /// <summary>
    /// The backend of the GPU <paramref name="choice"/> names where it is there, else of the first one
    /// listed. <paramref name="gamesDir"/> holds the games' own folders (NVIDIA's Linux caches sit in
    /// them). A Linux machine without a GPU gets Mesa's software renderer.
    /// </summary>
    public static IGpuVendorBackend Pick(string gamesDir, GpuChoice? choice = null,
        string drm = "/sys/class/drm", string nvidia = "/proc/driver/nvidia")
    {
        var all = Adapters(drm, nvidia);
        var a = all.FirstOrDefault(x => choice is not null && x.Gpu.Vendor == choice.Vendor && x.DeviceId == choice.DeviceId)
                ?? all.FirstOrDefault();
        return OperatingSystem.IsWindows() ? Windows(a) : Linux(a, gamesDir);
    }

    /// <summary>The GPUs the OS reports, in its order.</summary>
    public static IReadOnlyList<DxgiAdapter> Adapters(string drm = "/sys/class/drm", string nvidia = "/proc/driver/nvidia") =>
        OperatingSystem.IsWindows() ? Dxgi.Adapters() : Drm(drm, nvidia);

    /// <summary>A PCI vendor id as a <see cref="GpuVendor"/>; one the app doesn't know is Unknown.</summary>
    public static GpuVendor VendorOf(uint id) => Enum.IsDefined((GpuVendor)id) ? (GpuVendor)id : GpuVendor.Unknown;

    private static IGpuVendorBackend Linux(DxgiAdapter? a, string gamesDir)
    {
        a ??= new DxgiAdapter(new GpuInfo(GpuVendor.Unknown, "llvmpipe", ""), 0, 0, MesaLinux.Llvmpipe);
        if (a.Gpu.Vendor == GpuVendor.Nvidia && a.Driver == MesaLinux.NvidiaProprietary)
            return new VendorBackend(a, NvidiaLinux.Caps, new NvidiaLinuxAppCache(gamesDir).Usage, NvidiaLinux.CacheSize);
        var mesa = new MesaLinuxAppCache(strict => MesaLinux.SteamGames(SteamSource.Root(), strict));
        return new VendorBackend(a, MesaLinux.Caps, mesa.Usage, null);
    }

    private static IGpuVendorBackend Windows(DxgiAdapter? a)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        a ??= new DxgiAdapter(new GpuInfo(GpuVendor.Unknown, "", ""), 0, 0);
        return a.Gpu.Vendor switch
        {
            GpuVendor.Amd => new AmdBackend(a, AmdCaps, new AmdAppCache(Path.Combine(local, "AMD", "DxcCache"))),
            GpuVendor.Nvidia => Over(a, NvidiaCaps, new NvidiaAppCache(Path.Combine(local, "NVIDIA", "DXCache"),
                Path.Combine(local, "NVIDIA", "GLCache"))),
            // Intel's driver keeps its cache under LocalLow, beside Local.
            GpuVendor.Intel => Over(a, IntelCaps, new IntelAppCache(Path.Combine(Path.GetDirectoryName(local)!, "LocalLow", "Intel", "ShaderCache"))),
            _ => new VendorBackend(a, Unmapped, () => 0, null),
        };
    }

    private static VendorBackend Over(DxgiAdapter a, VendorCaps caps, IAppCache cache) =>
        new(a, caps, () => cache.SizeOf(cache.AllKeys()), null);

    /// <summary>
    /// The cards of <paramref name="drm"/> (<c>card0</c>, <c>card1</c>…; their connectors left out), by
    /// their PCI ids and kernel driver, which stands for the Vulkan driver Mesa or NVIDIA gives it.
    /// </summary>
    private static List<DxgiAdapter> Drm(string drm, string nvidia)
    {
        var all = new List<DxgiAdapter>();
        if (!Directory.Exists(drm)) return all;
        var cards = Directory.EnumerateDirectories(drm, "card*")
            .Select(c => (Dir: c, N: int.TryParse(Path.GetFileName(c)[4..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1))
            .Where(c => c.N >= 0).OrderBy(c => c.N);
        foreach (var (card, _) in cards)
        {
            var dev = Path.Combine(card, "device");
            if (Hex(Path.Combine(dev, "vendor")) is not { } vendorId) continue;
            var deviceId = Hex(Path.Combine(dev, "device")) ?? 0;
            var driver = Path.GetFileName(new FileInfo(Path.Combine(dev, "driver")).LinkTarget ?? "");
            var vendor = VendorOf(vendorId);
            var own = driver == "nvidia";
            var name = (own ? NvidiaModel(nvidia, Path.GetFileName(new FileInfo(dev).LinkTarget ?? "")) : null)
                       ?? $"{vendor} {deviceId:X4}";
            var version = own ? NvidiaLinux.ModuleVersion(Read(Path.Combine(nvidia, "version")) ?? "") ?? "" : "";
            var vram = long.TryParse(Read(Path.Combine(dev, "mem_info_vram_total"))?.Trim(), CultureInfo.InvariantCulture, out var v) ? v : 0;
            var vk = driver switch
            {
                "nvidia" => MesaLinux.NvidiaProprietary,
                "nouveau" => MesaLinux.Nvk,
                "amdgpu" => MesaLinux.Radv,
                "i915" or "xe" => MesaLinux.Anv,
                _ => 0u,
            };
            all.Add(new DxgiAdapter(new GpuInfo(vendor, name, version, vram), deviceId,
                Hex(Path.Combine(dev, "subsystem_device")) ?? 0, vk));
        }
        return all;
    }

    /// <summary>The <c>Model:</c> line NVIDIA's driver gives for the GPU at that PCI address.</summary>
    private static string? NvidiaModel(string nvidia, string pci) =>
        Read(Path.Combine(nvidia, "gpus", pci, "information"))?.Split('\n')
            .FirstOrDefault(l => l.StartsWith("Model:", StringComparison.Ordinal))?["Model:".Length..].Trim();

    /// <summary>A sysfs value such as <c>0x10de</c>.</summary>
    private static uint? Hex(string file) =>
        Read(file)?.Trim() is { } s && s.StartsWith("0x", StringComparison.Ordinal)
        && uint.TryParse(s[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string? Read(string file)
    {
        try { return File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
