/*
 * Tests MesaLinux's refusal rules and MesaLinuxAppCache over a Steam shadercache folder. The cache
 * gets its list of library folders and app ids from a function, and each app id with a Mesa cache
 * folder becomes a key. The file sizes are chosen so that each assertion traces to a sum: 570
 * holds 100 + 10 bytes, and 730 holds 1000 bytes plus a 5-byte pipeline file.
 */
using BelraRex.Core;
using BelraRex.Core.Vendors;

namespace BelraRex.Tests.Vendors;

public class MesaLinuxTests
{
    /// <summary>
    /// Only the vendor and the driver id vary; the name and the other fields stay fixed.
    /// </summary>
    private static DxgiAdapter On(GpuVendor vendor, uint driver) => new(new GpuInfo(vendor, "gpu", ""), 0, 0, driver);

    [Fact]
    public void RefusalTurnsAwayASoftwareDriverWhateverTheVendorAndAnUnknownDriverButOnNvidia()
    {
        // Llvmpipe is refused even on an NVIDIA adapter.
        Assert.Equal("BelraRex doesn't compile on a software renderer.", MesaLinux.Refusal(On(GpuVendor.Nvidia, MesaLinux.Llvmpipe)));
        Assert.Null(MesaLinux.Refusal(On(GpuVendor.Amd, MesaLinux.Radv)));
        Assert.NotNull(MesaLinux.Refusal(On(GpuVendor.Amd, MesaLinux.AmdOpenSource)));
        // Driver 0 is refused on Intel but accepted on NVIDIA, as the next line shows.
        Assert.NotNull(MesaLinux.Refusal(On(GpuVendor.Intel, 0)));
        Assert.Null(MesaLinux.Refusal(On(GpuVendor.Nvidia, 0)));
    }

    [Fact]
    public void TheSteamGamesMesaCachesAreListedSizedAndDeleted()
    {
        using var home = new TempHome();
        var apps = Path.Combine(home.Root, "lib", "steamapps");
        void Write(string rel, int bytes)
        {
            var path = Path.Combine(apps, "shadercache", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[bytes]);
        }
        // App 570's Mesa cache holds 100 + 10 = 110 bytes.
        Write("570/mesa_shader_cache_sf/a/b.foz", 100);
        Write("570/mesa_shader_cache_sf/index", 10);
        Write("730/mesa_shader_cache_sf/c.foz", 1000);
        // This 5-byte file is outside mesa_shader_cache_sf, and Usage (1110 = 110 + 1000) leaves
        // it out.
        Write("730/fozpipelinesv6/steam_pipeline_cache.foz", 5);
        Directory.CreateDirectory(Path.Combine(apps, "shadercache", "440"));
        // A game listed twice counts once; one without a cache folder has no key.
        var cache = new MesaLinuxAppCache(_ => [(apps, 570u), (apps, 730u), (apps, 570u), (apps, 440u)]);

        Assert.Equal(["570", "730"], cache.AllKeys().Order());
        Assert.Equal(110, cache.SizeOf(["570"]));
        Assert.Equal(1110, cache.Usage());
        // Fullest is the largest single app's cache: 730's 1000 bytes.
        Assert.Equal(1000, cache.Fullest());
        // NameOf gives each file's path relative to the shadercache folder.
        Assert.Equal(["570/mesa_shader_cache_sf/a/b.foz", "570/mesa_shader_cache_sf/index"],
            cache.FilesOf(["570"]).Select(cache.NameOf).Order());

        // Deleting 570 removes its two files, and its key disappears with them.
        Assert.Equal(2, cache.Delete(["570"]));
        Assert.Equal(["730"], cache.AllKeys());
    }
}
