/*
 * Tests VulkanLayer's manifest registration in the implicit layer folder and its reading of the
 * layer's CSV. The static ImplicitDir is pointed into a temporary home and restored in finally.
 * Manifests are placed under the layer folder in per-store subfolders and registered as links in
 * the implicit folder, and UnregisterUnder removes every registration under the layer folder. The
 * CSV test shows that only the last session's lines count, even while a writer keeps the file
 * open.
 */
using BelraRex.Core;
using BelraRex.Core.Vulkan;

namespace BelraRex.Tests.Vulkan;

public sealed class VulkanLayerTests
{
    [Fact]
    public void OffWindowsAManifestRegistersThroughTheImplicitLayerFolderAndUnregistersWithItsFolder()
    {
        using var home = new TempHome();
        var implicitDir = VulkanLayer.ImplicitDir;
        VulkanLayer.ImplicitDir = Path.Combine(home.Home, ".local", "share", "vulkan", "implicit_layer.d");
        try
        {
            var layer = Path.Combine(home.Data, VulkanLayer.Folder);
            // Writes the manifest for a key into a store subfolder, pointing at the layer library
            // in the layer folder, and returns its path.
            string Placed(string key, string sub)
            {
                var path = Path.Combine(layer, sub, VulkanLayer.ManifestName(key));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, VulkanLayer.Manifest(key, Path.Combine(layer, "libVkLayer_belrarex.so")));
                return path;
            }
            var steam = Placed("1234", "steam");
            var hashed = Placed("g0123456789abcde", "heroic");
            var game = new Game("epic:Fortune", "Fortune", Store.Epic, home.Home, Path.Combine(home.Home, "Fortune.exe"));

            VulkanLayer.Register(steam);
            // The hashed key is registered together with its game; the steam manifest is
            // registered from its path alone.
            VulkanLayer.Register(hashed, game);

            Assert.True(VulkanLayer.Registered(steam));
            Assert.True(VulkanLayer.Registered(hashed, game));
            // The registration is a link in the implicit folder, named after the key, whose target
            // is the placed manifest.
            Assert.Equal(steam, new FileInfo(Path.Combine(VulkanLayer.ImplicitDir, "VkLayer_belrarex_1234.json")).LinkTarget);
            // The app id and the game id are both read back from the steam manifest's path.
            Assert.Equal(("1234", "steam:1234"), (VulkanLayer.ManifestAppId(steam), VulkanLayer.GameId(steam)));
            Assert.Equal("g0123456789abcde", VulkanLayer.ManifestKey(hashed));

            // UnregisterUnder returns each manifest it unregistered; they are sorted because the
            // return order is not fixed.
            Assert.Equal([hashed, steam], VulkanLayer.UnregisterUnder(layer).Order());
            Assert.False(VulkanLayer.Registered(steam));
            Assert.Empty(Directory.EnumerateFileSystemEntries(VulkanLayer.ImplicitDir));
        }
        finally
        {
            VulkanLayer.ImplicitDir = implicitDir;
        }
    }

    [Fact]
    public void TheDeviceAndCacheVariablesComeFromTheLastSessionOfACsvTheLayerStillWrites()
    {
        using var home = new TempHome();
        var csv = Path.Combine(home.Root, "belrarex.csv");
        // Session 1's device line is ignored, and the expected values come from session 2's cache
        // and device lines.
        File.WriteAllText(csv, "#session,1\n#vkdevice,VK_A,x,1:1\n#session,2\n#cache,__GL_SHADER_DISK_CACHE_PATH=/c\n#vkdevice,VK_A  VK_B,x,1:1 53:?\n");
        // The writer stays open with FileShare.ReadWrite while the file is read, as when the layer
        // is still writing the file.
        using var writer = new FileStream(csv, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

        // The test expects the doubled space between VK_A and VK_B to become one, and the middle
        // field x to come back empty.
        Assert.Equal("VK_A VK_B,,1:1 53:?", VulkanLayer.Device(csv));
        Assert.Equal("/c", VulkanLayer.CacheEnv(csv)!["__GL_SHADER_DISK_CACHE_PATH"]);
    }
}
