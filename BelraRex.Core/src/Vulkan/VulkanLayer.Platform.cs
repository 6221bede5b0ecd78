using System.Runtime.InteropServices;

namespace BelraRex.Core.Vulkan;

public static partial class VulkanLayer
{
    /// <summary>
    /// Off Windows the loader finds implicit layers in <see cref="ImplicitDir"/>: a manifest is
    /// registered by a link to it there under its own name. Each entry as the registry would list
    /// it: a link's manifest, or the file itself.
    /// </summary>
    private static string[] Linked()
    {
        if (!Directory.Exists(ImplicitDir)) return [];
        return Directory.EnumerateFiles(ImplicitDir, "*.json")
            .Select(f => new FileInfo(f).LinkTarget is { } target ? Path.GetFullPath(target, ImplicitDir) : f)
            .ToArray();
    }

    /// <summary>Links the manifest into <see cref="ImplicitDir"/>, in place of an earlier link of that name.</summary>
    private static void Link(string manifest)
    {
        Directory.CreateDirectory(ImplicitDir);
        var link = Path.Combine(ImplicitDir, Path.GetFileName(manifest));
        if (new FileInfo(link).LinkTarget is not null) File.Delete(link);
        File.CreateSymbolicLink(link, Path.GetFullPath(manifest));
    }

    /// <summary>Removes the manifest's link from <see cref="ImplicitDir"/>; a link to another file stays.</summary>
    private static void Unlink(string manifest)
    {
        var link = Path.Combine(ImplicitDir, Path.GetFileName(manifest));
        if (new FileInfo(link).LinkTarget is { } target && Same(Path.GetFullPath(target, ImplicitDir), Path.GetFullPath(manifest)))
            File.Delete(link);
    }

    /// <summary>
    /// An Xbox game's exe as its installed package has it (<c>xbox:</c> and the package family in
    /// its id): the package's folder joined with the exe's path inside the install folder. Null
    /// off Windows, for any other game, and when the package isn't installed.
    /// </summary>
    private static unsafe string? PackagedExe(Game g)
    {
        if (!OperatingSystem.IsWindows() || g.Store != Store.Xbox || !g.Id.StartsWith("xbox:", StringComparison.Ordinal)) return null;
        var family = g.Id["xbox:".Length..];
        uint count = 0, length = 0;
        // ERROR_INSUFFICIENT_BUFFER (122) gives the sizes; anything else means no package.
        if (GetPackagesByPackageFamily(family, ref count, null, ref length, null) != 122 || count == 0) return null;
        var names = new nint[count];
        var buffer = new char[length];
        fixed (nint* n = names)
        fixed (char* b = buffer)
        {
            if (GetPackagesByPackageFamily(family, ref count, n, ref length, b) != 0) return null;
            var fullName = Marshal.PtrToStringUni(n[0])!;
            uint pathLength = 0;
            if (GetPackagePathByFullName(fullName, ref pathLength, null) != 122) return null;
            var path = new char[pathLength];
            fixed (char* p = path)
            {
                if (GetPackagePathByFullName(fullName, ref pathLength, p) != 0) return null;
                return Path.Combine(new string(p), Path.GetRelativePath(g.InstallDir, g.ExePath));
            }
        }
    }
}
