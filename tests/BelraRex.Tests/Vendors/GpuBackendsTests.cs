/*
 * Tests how GpuBackends.Pick chooses a backend from a fake sysfs drm tree and a fake NVIDIA proc
 * folder. Each Card call adds a PCI device folder and a drm card that links to it. The tests cover
 * a machine with two cards, with and without a GPU choice, an AMD-only machine, and a machine with
 * no drm folder, which falls back to the software renderer.
 */
using BelraRex.Core;
using BelraRex.Core.Vendors;

namespace BelraRex.Tests.Vendors;

public class GpuBackendsTests
{
    /// <summary>A made-up <c>/sys/class/drm</c> card with its PCI device, kernel driver and a connector.</summary>
    private static void Card(string root, int n, string pci, string vendor, string device, string driver)
    {
        // The device folder holds the vendor and device id files, each ending in a newline as
        // sysfs writes them.
        var dev = Path.Combine(root, "devices", pci);
        Directory.CreateDirectory(dev);
        File.WriteAllText(Path.Combine(dev, "vendor"), vendor + "\n");
        File.WriteAllText(Path.Combine(dev, "device"), device + "\n");
        File.WriteAllText(Path.Combine(dev, "subsystem_device"), "0x1234\n");
        // Only the link target's last name tells the driver; the link may dangle, since nothing is
        // created at its target.
        File.CreateSymbolicLink(Path.Combine(dev, "driver"), "../../../bus/pci/drivers/" + driver);
        var card = Path.Combine(root, "drm", $"card{n}");
        Directory.CreateDirectory(card);
        // The card's device entry is a directory link to the PCI folder, the way sysfs links a drm
        // card to its device.
        Directory.CreateSymbolicLink(Path.Combine(card, "device"), dev);
        // A connector folder, named cardN-DP-1, sits beside each card.
        Directory.CreateDirectory(Path.Combine(root, "drm", $"card{n}-DP-1"));
    }

    [Fact]
    public void AnNvidiaMachineGetsTheNvidiaLinuxBackendWhenChosenOverItsFirstCard()
    {
        using var home = new TempHome();
        Card(home.Root, 0, "0000:00:02.0", "0x8086", "0xa780", "i915");
        // The second card uses the nvidia driver, and its device id 0x2684 is the one the GPU
        // choice below names.
        Card(home.Root, 1, "0000:01:00.0", "0x10de", "0x2684", "nvidia");
        var nvidia = Path.Combine(home.Root, "proc-nvidia");
        Directory.CreateDirectory(Path.Combine(nvidia, "gpus", "0000:01:00.0"));
        File.WriteAllText(Path.Combine(nvidia, "version"),
            "NVRM version: NVIDIA UNIX x86_64 Kernel Module  550.54.14  Thu Feb 22 01:44:30 UTC 2024\nGCC version:  gcc 13\n");
        // The information file under gpus/<pci> gives the model name that the picked backend
        // reports.
        File.WriteAllText(Path.Combine(nvidia, "gpus", "0000:01:00.0", "information"),
            "Model: \t\t NVIDIA GeForce RTX 4090\nIRQ:   \t\t 180\n");
        var games = Path.Combine(home.Data, "games");
        // A GLCache set folder with a 32-character hash and a 16-character device name, holding
        // one 64-byte file, gives the NVIDIA backend a usage to report.
        var set = Path.Combine(NvidiaLinuxAppCache.CacheDir(Path.Combine(games, "g")), new string('a', 32), new string('b', 16));
        Directory.CreateDirectory(set);
        File.WriteAllBytes(Path.Combine(set, "0.bin"), new byte[64]);
        var drm = Path.Combine(home.Root, "drm");

        // Without a choice the first card, card0 with the i915 driver, decides, so the result is
        // the Mesa backend with the Anv driver.
        var first = GpuBackends.Pick(games, null, drm, nvidia);
        Assert.Same(MesaLinux.Caps, first.Caps);
        Assert.Equal(MesaLinux.Anv, ((VendorBackend)first).Adapter.Driver);

        // The choice's vendor and device id match card1, so the NVIDIA backend is picked, with its
        // model from the information file and its driver version from the version file.
        var picked = GpuBackends.Pick(games, new GpuChoice("RTX 4090", GpuVendor.Nvidia, 0x2684), drm, nvidia);
        Assert.Same(NvidiaLinux.Caps, picked.Caps);
        Assert.Equal(new GpuInfo(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4090", "550.54.14"), picked.Gpu);
        Assert.Equal(GpuVendor.Nvidia, picked.OwnDriver());
        // The 64 bytes are the single 0.bin written into the set folder above.
        Assert.Equal(64, picked.GetCacheUsage().BytesOnDisk);
        Assert.Equal(NvidiaLinux.CacheSize, picked.GetCacheLimit().Bytes);
    }

    [Fact]
    public void AMesaMachineGetsTheMesaBackendWithNoLimit()
    {
        using var home = new TempHome();
        Card(home.Root, 0, "0000:03:00.0", "0x1002", "0x744c", "amdgpu");
        // The VRAM total is read from the device's mem_info_vram_total file.
        File.WriteAllText(Path.Combine(home.Root, "devices", "0000:03:00.0", "mem_info_vram_total"), "25753026560\n");

        // The NVIDIA proc path "none" does not exist, so only the drm tree is read.
        var b = GpuBackends.Pick(Path.Combine(home.Data, "games"), null, Path.Combine(home.Root, "drm"), Path.Combine(home.Root, "none"));

        Assert.Same(MesaLinux.Caps, b.Caps);
        Assert.Equal(GpuVendor.Amd, b.Vendor);
        Assert.Equal(25753026560, b.Gpu.DedicatedVideoMemory);
        Assert.Null(MesaLinux.Refusal(((VendorBackend)b).Adapter));
        Assert.Equal(GpuVendor.Unknown, b.OwnDriver());
        Assert.Equal(0, b.GetCacheUsage().BytesOnDisk);
        // A null limit means the Mesa backend sets no cache limit.
        Assert.Null(b.GetCacheLimit().Bytes);
    }

    [Fact]
    public void AMachineWithoutAGpuGetsMesasSoftwareRendererWhichIsRefused()
    {
        using var home = new TempHome();

        // No drm folder exists, so no card is found and the software renderer is used.
        var b = GpuBackends.Pick(Path.Combine(home.Data, "games"), null, Path.Combine(home.Root, "drm"), Path.Combine(home.Root, "none"));

        Assert.Same(MesaLinux.Caps, b.Caps);
        Assert.Equal(GpuVendor.Unknown, b.Vendor);
        Assert.Equal("BelraRex doesn't compile on a software renderer.", MesaLinux.Refusal(((VendorBackend)b).Adapter));
        Assert.Equal(0, b.GetCacheUsage().BytesOnDisk);
    }
}
