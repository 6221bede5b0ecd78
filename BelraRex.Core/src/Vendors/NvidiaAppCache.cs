using System.Buffers.Binary;

namespace BelraRex.Core.Vendors;

/// <summary>Per-exe keyed NVIDIA caches. Driver <c>.nvph</c> files are keyed by their file-name hash
///  (<see cref="Key"/>). Legacy files under <c>…\NVIDIA\PerDriverVersion\DXCache</c> are keyed by their file name
///  (<see cref="LegacyKey"/>). An optional Vulkan directory holds further keyed files.</summary>
public sealed class NvidiaAppCache : IAppCache
{
    public string Dir { get; }
    public string? VulkanDir { get; }
    public static readonly string[] VulkanTypes = [".bin", ".toc"];
    public static readonly string[] LegacyTail = ["NVIDIA", "PerDriverVersion", "DXCache"];

    /// <summary>Key prefix for files in the legacy DXCache layout.</summary>
    public const string LegacyPrefix = "nvdx:";

    public NvidiaAppCache(string dir, string? vulkanDir = null)
    {
        Dir = dir;
        VulkanDir = vulkanDir;
    }

    /// <summary>A directory ending in a <c>…\NVIDIA\PerDriverVersion\DXCache</c> tail.</summary>
    public static bool IsLegacy(string dir)
    {
        // Trimming the trailing separator stops a final empty part from breaking the tail match.
        var parts = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)).Split(Path.DirectorySeparatorChar);
        // The path needs more parts than the tail, so a bare "NVIDIA\PerDriverVersion\DXCache"
        // with nothing above it is not legacy.
        return parts.Length > LegacyTail.Length && parts[^LegacyTail.Length..].SequenceEqual(LegacyTail, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The key of a <c>.bin</c>/<c>.toc</c> file in the legacy layout: <see cref="LegacyPrefix"/> plus its
    ///  lowercased file name without extension. Null for files outside this layout.</summary>
    public static string? LegacyKey(string path)
    {
        // Only .bin and .toc files directly in a legacy DXCache directory get a legacy key; others
        // return null.
        if (VulkanTypes.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
            && Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir && IsLegacy(dir))
            return LegacyPrefix + Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        return null;
    }

    /// <summary>For a <c>{16 hex chars}.nvph</c> file name, the key is hex chars 8..16, lowercased. Otherwise null.</summary>
    public static string? Key(string fileName)
        => fileName.Length == 21 && fileName.EndsWith(".nvph", StringComparison.OrdinalIgnoreCase)
           && ulong.TryParse(fileName.AsSpan(0, 16), System.Globalization.NumberStyles.HexNumber, null, out _)
            ? fileName.Substring(8, 8).ToLowerInvariant()
            : null;

    /// <summary>The two candidate keys for an exe file name. Each is the low 32 bits, as 8 hex chars, of a hash
    ///  of the lowercased name: first the 128-bit hash, then the 32-bit hash.</summary>
    public static string[] HintKeys(string exeFileName)
    {
        // The name is lowercased before hashing, so "Game.EXE" and "game.exe" give the same
        // candidate keys.
        var b = System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(exeFileName).ToLowerInvariant());
        // Only the low 32 bits of the 128-bit sum are kept, so both candidates are 8 lowercase hex
        // chars, comparable with the chars 8..16 taken by Key.
        return [$"{(uint)Murmur128(b):x8}", $"{Murmur32(b):x8}"];
    }

    /// <summary>Generic host or engine exe names, which do not identify an application.</summary>
    public static bool GenericName(string exeFileName) => Generic.Contains(Path.GetFileName(exeFileName));

    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "game.exe", "game64.exe", "game_x64.exe", "game-win64-shipping.exe", "client-win64-shipping.exe",
        "ue4game-win64-shipping.exe", "unrealgame-win64-shipping.exe", "ue4game.exe", "unrealgame.exe",
        "launcher.exe", "start.exe", "main.exe", "app.exe", "client.exe", "play.exe", "run.exe", "setup.exe",
        "java.exe", "javaw.exe", "python.exe", "pythonw.exe", "electron.exe", "nw.exe", "love.exe", "hl.exe",
        "mono.exe", "dotnet.exe", "godot.exe", "dosbox.exe", "scummvm.exe", "retroarch.exe",
        "chrome.exe", "msedge.exe", "msedgewebview2.exe", "firefox.exe", "explorer.exe", "dwm.exe",
        "steamwebhelper.exe", "cefsharp.browsersubprocess.exe", "qtwebengineprocess.exe",
    };

    /// <summary>A 128-bit Murmur-style hash whose multiplier constants change from block to block. It returns
    ///  the sum of both finalized halves.</summary>
    private static ulong Murmur128(ReadOnlySpan<byte> data)
    {
        static ulong Fmix(ulong k)
        {
            k ^= k >> 33; k *= 0xff51afd7ed558ccdUL; k ^= k >> 33; k *= 0xc4ceb9fe1a85ec53UL; k ^= k >> 33;
            return k;
        }
        ulong h1 = 0x9368e53c2f6af274UL, h2 = 0x586dcd208f7cd3fdUL;
        ulong c1 = 0x87c37b91114253d5UL, c2 = 0x4cf5ad432745937fUL;
        Span<byte> buf = stackalloc byte[16];
        for (int i = 0; i < data.Length; i += 16)
        {
            buf.Clear();
            // The last block may be short; buf is zero-padded so a 5-byte name reads bytes 5..15
            // as zero, and the true length is mixed in after the loop.
            data[i..Math.Min(i + 16, data.Length)].CopyTo(buf);
            ulong k1 = BinaryPrimitives.ReadUInt64LittleEndian(buf), k2 = BinaryPrimitives.ReadUInt64LittleEndian(buf[8..]);
            k1 *= c1; k1 = ulong.RotateLeft(k1, 23); k1 *= c2; h1 ^= k1; h1 += h2;
            h2 = ulong.RotateLeft(h2, 41); k2 *= c2; k2 = ulong.RotateLeft(k2, 23); k2 *= c1; h2 ^= k2; h2 += h1;
            // Unlike standard Murmur3, the multipliers c1 and c2 advance every block, so a key's
            // hash depends on its block position and stock Murmur code gives different keys.
            h1 = h1 * 3 + 0x52dce729; h2 = h2 * 3 + 0x38495ab5;
            c1 = c1 * 5 + 0x7b7d159c; c2 = c2 * 5 + 0x6bce6396;
        }
        h2 ^= (ulong)data.Length; h1 += h2; h2 += h1;
        return Fmix(h1) + Fmix(h2);
    }

    private static uint Murmur32(ReadOnlySpan<byte> data)
    {
        uint h = 0x8de1c3acU, c1 = 0x95543787U, c2 = 0x2ad7eb25U;
        Span<byte> buf = stackalloc byte[4];
        for (int i = 0; i < data.Length; i += 4)
        {
            buf.Clear();
            data[i..Math.Min(i + 4, data.Length)].CopyTo(buf);
            uint k = BinaryPrimitives.ReadUInt32LittleEndian(buf);
            k *= c1; k = uint.RotateLeft(k, 11); k *= c2; h ^= k;
            h = h * 3 + 0x52dce729;
            c1 = c1 * 5 + 0x7b7d159c; c2 = c2 * 5 + 0x6bce6396;
        }
        h ^= (uint)data.Length; h ^= h >> 16; h *= 0x85ebca6bU;
        h ^= h >> 13; h *= 0xc2b2ae35U; h ^= h >> 16;
        return h;
    }

    public IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys)
    {
        // Keys are compared case-insensitively, so hint keys and file keys match whatever their
        // case.
        var ks = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no keys the directories are not enumerated at all.
        return ks.Count == 0
            ? []
            : All().Where(f => ks.Contains(f.Key)).Select(f => new FileInfo(f.Path)).ToList();
    }

    public long SizeOf(IEnumerable<string> keys)
        => FilesOf(keys).Sum(f => f.Length);

    /// <summary>The occupancy recorded in an <c>nvph</c> header (u64 LE at offset 8). It is null when the file
    ///  can't be read or has no valid header.</summary>
    public static long? UsedBytes(string path)
        => Read(path, out var used) ? used : null;

    /// <summary>Returns false when the file can't be opened or read. Otherwise it returns true and sets
    ///  <paramref name="used"/> to the header's occupancy when that occupancy is valid.</summary>
    private static bool Read(string path, out long? used)
    {
        used = null;
        try
        {
            // FileShare.ReadWrite and Delete let the header be read while the driver holds the
            // file open.
            using var fh = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[16];
            // A short or non-nvph file still counts as read: used stays null and Holds falls back
            // to the file length.
            if (RandomAccess.Read(fh, head, 0) < head.Length || !head[..4].SequenceEqual("nvph"u8))
                return true;
            long n = BinaryPrimitives.ReadInt64LittleEndian(head[8..]);
            // An occupancy of zero or less, or one past the file's end, is ignored, so UsedBytes
            // never exceeds the length.
            if (n > 0 && n <= RandomAccess.GetLength(fh)) used = n;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Bytes the file actually holds: the header's occupancy if it has one, else the file length.
    ///  Null if the file can't be read.</summary>
    public static long? Holds(FileInfo f)
        => Read(f.FullName, out var used) ? used ?? f.Length : null;

    public long? UsedOf(IEnumerable<string> keys)
    {
        long n = 0;
        // One unreadable file makes the whole total null rather than an undercount.
        foreach (var f in FilesOf(keys)) if (Holds(f) is { } b) n += b; else return null;
        return n;
    }

    public IReadOnlySet<string> KeysOpenBy(string exeFileName) => AppCacheFiles.KeysOpenBy(exeFileName, All());

    /// <summary>
    /// Only files whose keys match are deleted; the count comes from AppCacheFiles.DeleteAll.
    /// </summary>
    public int Delete(IEnumerable<string> keys) => AppCacheFiles.DeleteAll(FilesOf(keys), null);

    public IReadOnlySet<string> AllKeys() => All().Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file name that yields neither an nvph key nor a legacy key is dropped; an unreadable Dir
    /// contributes nothing, but the Vulkan files are still added.
    /// </summary>
    private IEnumerable<(string Path, string Key)> All()
        => (AppCacheFiles.Readable(Dir)
               ? Directory.EnumerateFiles(Dir).Select(f => (f, Key(Path.GetFileName(f)) ?? LegacyKey(f))).Where(f => f.Item2 is not null)!
               : Array.Empty<(string, string)>())
           .Concat(AppCacheFiles.VulkanFiles(VulkanDir, VulkanTypes));
}
