/*
 * Detects Wine, creates a game's proton-cache folders and builds two sets of shader cache
 * environment variables. The warming set writes the GL cache under WarmAppName, and the normal set
 * writes under the exe stem while reading WarmFiles numbered warm names read-only.
 * FormatDriverVersion turns a packed driver version into dotted text.
 */
namespace BelraRex.Core.Vendors;

using System.Runtime.InteropServices;

// true under Wine, whose ntdll exports wine_get_version
public static class Wine
{
    [DllImport("kernel32.dll", EntryPoint = "GetProcessHeap")]
    private static extern nint GetProcessHeap();

    [DllImport("kernel32.dll", EntryPoint = "HeapFree")]
    private static extern bool HeapFree(nint heap, uint flags, nint p);

    /// <summary>
    /// Evaluated once when the type is first used.
    /// </summary>
    public static bool Running { get; } = NativeLibrary.TryLoad("ntdll.dll", out var lib)
        && NativeLibrary.TryGetExport(lib, "wine_get_version", out _);

    // the exe's name with every character but ASCII letters, digits, '-' and '_' turned into '_'
    private static string Stem(string exe)
        => new([.. Path.GetFileNameWithoutExtension(exe).Select(
            c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')]);

    /// <summary>
    /// With make false the path is only computed, and a relative gameDir resolves against the
    /// current directory.
    /// </summary>
    public static string CacheRoot(string gameDir, bool make = true)
    {
        var root = Path.GetFullPath(Path.Combine(gameDir, "proton-cache"));
        if (make)
            foreach (var sub in new[] { "nvidia", "vkd3d" })
                Directory.CreateDirectory(Path.Combine(root, sub));
        return root;
    }

    public const int WarmFiles = 8;

    /// <summary>
    /// The default size, 10L &lt;&lt; 30, is 10737418240 bytes, written with invariant culture.
    /// </summary>
    public static (List<(string name, string value)> warming,
        List<(string name, string value)> normal) CacheEnvironment(
        string unixRoot, string exe, long size = 10L << 30)
    {
        var stem = Stem(exe);
        List<(string, string)> set =
        [
            ("__GL_SHADER_DISK_CACHE_PATH", unixRoot + "/nvidia"),
            ("__GL_SHADER_DISK_CACHE_SIZE", size.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("VKD3D_SHADER_CACHE_PATH", unixRoot + "/vkd3d"),
        ];
        var warm = WarmAppName(exe);
        List<(string, string)> warming =
        [
            .. set,
            ("__GL_SHADER_DISK_CACHE_APP_NAME", warm),
        ];
        // For "My Game.exe": app name "My_Game", read-only names "belrarex_My_Game0" through
        // "belrarex_My_Game7", joined by ';'.
        List<(string, string)> normal =
        [
            .. set,
            ("__GL_SHADER_DISK_CACHE_APP_NAME", stem),
            ("__GL_SHADER_DISK_CACHE_READ_ONLY_APP_NAME", string.Join(';',
                Enumerable.Range(0, WarmFiles).Select(i => warm + i))),
        ];
        return (warming, normal);
    }

    public static string WarmAppName(string exe) => "belrarex_" + Stem(exe);

    /// <summary>
    /// Other vendors split v into 10, 10 and 12 bit fields, so (1&lt;&lt;22)|(2&lt;&lt;12)|3 gives
    /// "1.2.3". Nvidia uses 10, 8 and 8 bits with two-digit padding, so
    /// (535&lt;&lt;22)|(1&lt;&lt;14)|(2&lt;&lt;6) gives "535.01.02".
    /// </summary>
    public static string FormatDriverVersion(uint vendorId, uint v)
    {
        if (vendorId != (uint)GpuVendor.Nvidia)
            return $"{v >> 22}.{(v >> 12) & 0x3FF}.{v & 0xFFF}";
        return $"{v >> 22}.{(v >> 14) & 0xFF:00}.{(v >> 6) & 0xFF:00}";
    }
}
