using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.Games;

/// <summary>
/// How a game's files are found and named: paths written the Windows way (backslashes, any case)
/// looked up on this machine, paths relative to an install, a file's identity and where links lead.
/// </summary>
public static class GameFiles
{
    /// <summary>Where a skipped entry is said, set by a frontend: said nowhere when null.</summary>
    public static Action<string>? Log;

    /// <summary>Exe names that are never a game's own program: installers, uninstallers, crash
    /// reporters, redistributables and anti-cheat launchers.</summary>
    private static readonly string[] NotGames =
        ["unins", "setup", "install", "crash", "report", "redist", "vcredist", "dxsetup", "dotnet", "ue4prereq",
         "easyanticheat", "beservice", "battleye", "start_protected_game", "launcherpatcher", "cefprocess", "helper"];

    /// <summary>A stable order for paths, the same on every run: case folded first, then ordinal.</summary>
    public static readonly IComparer<string> PathOrder = Comparer<string>.Create((a, b) =>
        StringComparer.OrdinalIgnoreCase.Compare(a, b) is var c and not 0 ? c : string.CompareOrdinal(a, b));

    private static StringComparison Case =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// <paramref name="rel"/> under <paramref name="dir"/>, each part matched ignoring case, split on
    /// both <c>\</c> and <c>/</c>. A part that matches nothing is kept as written, so the path comes
    /// back even when it doesn't exist.
    /// </summary>
    public static string Find(string dir, string rel)
    {
        var at = dir ?? "";
        foreach (var part in rel.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            var next = Path.Combine(at, part);
            if (!Path.Exists(next) && part is not ("." or "..") && Directory.Exists(at))
            {
                try
                {
                    next = Directory.EnumerateFileSystemEntries(at)
                        .Where(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase))
                        .Order(PathOrder).FirstOrDefault() ?? next;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            at = next;
        }
        return at;
    }

    /// <summary>A catalogue path (backslashes) in this machine's spelling, under <paramref name="root"/>.</summary>
    public static string Under(string root, string rel) =>
        Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));

    /// <summary><paramref name="path"/> relative to <paramref name="root"/>, written with backslashes.</summary>
    public static string Rel(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '\\');

    /// <summary>
    /// The same, with the folder found on disk (<paramref name="foundDir"/>, in whatever case it has)
    /// written as its canonical spelling <paramref name="logicalDir"/>; the found folder itself gives
    /// <paramref name="logicalDir"/>.
    /// </summary>
    public static string Rel(string root, string path, string? foundDir, string logicalDir)
    {
        if (foundDir is null) return Rel(root, path);
        if (Path.TrimEndingDirectorySeparator(path) == Path.TrimEndingDirectorySeparator(foundDir)) return logicalDir;
        return Inside(foundDir, path) ? logicalDir + "\\" + Rel(foundDir, path) : Rel(root, path);
    }

    /// <summary>A folder's last part, for showing.</summary>
    public static string FolderName(string? dir) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(dir ?? "")) is { Length: > 0 } n ? n : dir ?? "";

    /// <summary>A folder's full path without a trailing separator, the one form it is compared in.</summary>
    public static string DirKey(string dir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));

    /// <summary>Whether <paramref name="child"/> lies strictly inside <paramref name="parent"/>: the
    /// folder itself is not inside itself.</summary>
    public static bool Inside(string parent, string child)
    {
        var p = DirKey(parent);
        var c = DirKey(child);
        return c.Length > p.Length + 1 && c.StartsWith(p, Case)
            && (c[p.Length] == Path.DirectorySeparatorChar || p.EndsWith(Path.DirectorySeparatorChar));
    }

    /// <summary>Files matching <paramref name="pattern"/>, ignoring case.</summary>
    public static IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo dir, string pattern, EnumerationOptions options) =>
        dir.EnumerateFiles(pattern, Insensitive(options));

    public static IEnumerable<string> EnumerateFiles(string dir, string pattern, EnumerationOptions options) =>
        Directory.EnumerateFiles(dir, pattern, Insensitive(options));

    public static IEnumerable<string> EnumerateFiles(string dir, string pattern, SearchOption search) =>
        Directory.EnumerateFiles(dir, pattern, Insensitive(search));

    public static IEnumerable<string> EnumerateDirectories(string dir, string pattern, SearchOption search) =>
        Directory.EnumerateDirectories(dir, pattern, Insensitive(search));

    private static EnumerationOptions Insensitive(SearchOption search) => new()
    {
        RecurseSubdirectories = search == SearchOption.AllDirectories,
        MatchCasing = MatchCasing.CaseInsensitive,
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
    };

    private static EnumerationOptions Insensitive(EnumerationOptions o) => new()
    {
        RecurseSubdirectories = o.RecurseSubdirectories,
        MaxRecursionDepth = o.MaxRecursionDepth,
        IgnoreInaccessible = o.IgnoreInaccessible,
        AttributesToSkip = o.AttributesToSkip,
        BufferSize = o.BufferSize,
        MatchType = o.MatchType,
        ReturnSpecialDirectories = o.ReturnSpecialDirectories,
        MatchCasing = MatchCasing.CaseInsensitive,
    };

    /// <summary>
    /// The exe <paramref name="name"/> names under <paramref name="dir"/> (a relative path, any case)
    /// when it is there; with no name, the likeliest game program: the shallowest, then biggest,
    /// exe that isn't an installer, a crash reporter or the like, nor named in <paramref name="passOver"/>.
    /// Null when there is none.
    /// </summary>
    public static string? FindExe(string dir, string? name = null, IReadOnlyCollection<string>? passOver = null)
    {
        if (name is not null)
            return Find(dir, name) is var named && File.Exists(named) ? named : null;
        if (!Directory.Exists(dir)) return null;
        var o = new EnumerationOptions
        {
            RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive,
        };
        return new DirectoryInfo(dir).EnumerateFiles("*.exe", o)
            .Where(f => !NotGames.Any(n => f.Name.Contains(n, StringComparison.OrdinalIgnoreCase))
                && passOver?.Contains(f.Name, StringComparer.OrdinalIgnoreCase) != true)
            .OrderBy(f => f.FullName.Count(c => c == Path.DirectorySeparatorChar))
            .ThenByDescending(f => f.Length).ThenBy(f => f.FullName, PathOrder)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>Says that one entry of a launcher's list was passed over, and why.</summary>
    public static void Skip(string source, string what, Exception e) =>
        Log?.Invoke($"{source}: {what} skipped: {e.GetType().Name}: {e.Message}");

    /// <summary>The anti-cheat a game ships, by the files it installs beside its program or at its root.</summary>
    public static AntiCheat DetectAntiCheat(Game game)
    {
        foreach (var dir in new[] { game.InstallDir, Path.GetDirectoryName(game.ExePath) }.OfType<string>().Distinct())
        {
            if (Path.Exists(Find(dir, "EasyAntiCheat")) || File.Exists(Find(dir, "start_protected_game.exe"))
                || File.Exists(Find(dir, "EasyAntiCheat_EOS_Setup.exe")))
                return AntiCheat.EasyAntiCheat;
            if (Path.Exists(Find(dir, "BattlEye")) || File.Exists(Find(dir, "BEService_x64.exe")))
                return AntiCheat.BattlEye;
        }
        return AntiCheat.None;
    }

    /// <summary>A regular file opened for reading, or null when the path is anything else (a folder,
    /// a device, a pipe); the file may be written or deleted meanwhile.</summary>
    public static FileStream? OpenRegular(string path)
    {
        if (OperatingSystem.IsWindows() ? !File.Exists(path) : Stat(path, true) is not { } s || (s.Mode & 0xF000) != 0x8000)
            return null;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>Where a path finally leads, every link on the way resolved; null when it doesn't exist.</summary>
    public static string? FinalPath(string path)
    {
        try
        {
            if (!Path.Exists(path)) return null;
            if (OperatingSystem.IsWindows())
            {
                var full = Path.GetFullPath(path);
                FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
                return Path.TrimEndingDirectorySeparator(info.ResolveLinkTarget(true)?.FullName ?? full);
            }
            var p = realpath(path, 0);
            if (p == 0) return null;
            try { return Marshal.PtrToStringUTF8(p); }
            finally { free(p); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// A file's identity (its volume and file number: device and inode here) and its final path;
    /// null when it can't be read. Two names of one file give the same identity.
    /// </summary>
    public static (byte[] Id, string Path)? Identity(string path)
    {
        if (FinalPath(path) is not { } final) return null;
        if (OperatingSystem.IsWindows())
        {
            using var h = File.OpenHandle(final, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                Directory.Exists(final) ? (FileOptions)0x02000000 : FileOptions.None);
            if (!GetFileInformationByHandle(h, out var i)) return null;
            return ([.. BitConverter.GetBytes(i.VolumeSerial), .. BitConverter.GetBytes(i.IndexHigh), .. BitConverter.GetBytes(i.IndexLow)], final);
        }
        return Stat(final, true) is { } s
            ? ([.. BitConverter.GetBytes(s.DevMajor), .. BitConverter.GetBytes(s.DevMinor), .. BitConverter.GetBytes(s.Ino)], final)
            : null;
    }

    /// <summary>The mount point a full path lies on, by the system's mount table; null when it can't be read.</summary>
    public static string? VolumeOf(string fullPath)
    {
        try
        {
            var at = FinalPath(fullPath) ?? fullPath;
            // Field 5 of each mountinfo line is the mount point, with spaces and the like written as
            // octal escapes. The longest one the path lies on is its volume.
            return File.ReadLines("/proc/self/mountinfo")
                .Select(l => l.Split(' ') is { Length: > 4 } f ? System.Text.RegularExpressions.Regex.Replace(f[4], @"\\([0-7]{3})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString()) : null)
                .OfType<string>()
                .Where(m => m == "/" || at == m || at.StartsWith(m + "/", StringComparison.Ordinal))
                .MaxBy(m => m.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The parts of a file's status read here, by statx, whose layout is the same on every
    /// architecture; null when it can't be read.</summary>
    internal static (uint Mode, ulong Ino, uint DevMajor, uint DevMinor, DateTime? Born)? Stat(string path, bool follow)
    {
        Span<byte> b = stackalloc byte[256];
        unsafe
        {
            fixed (byte* p = b)
                if (statx(-100, path, follow ? 0 : 0x100, 0xfff, p) != 0) return null;
        }
        var mask = BitConverter.ToUInt32(b);
        DateTime? born = (mask & 0x800) != 0
            ? DateTime.UnixEpoch.AddSeconds(BitConverter.ToInt64(b[80..])).AddTicks(BitConverter.ToUInt32(b[88..]) / 100)
            : null;
        return (BitConverter.ToUInt16(b[28..]), BitConverter.ToUInt64(b[32..]), BitConverter.ToUInt32(b[136..]),
            BitConverter.ToUInt32(b[140..]), born);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe int statx(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte* buf);

    [DllImport("libc", SetLastError = true)]
    private static extern nint realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolved);

    [DllImport("libc")]
    private static extern void free(nint p);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
}
