/*
 * Reads version-1 shader packs straight from a file: a 96-byte header, then a table of 112-byte
 * entries, then the LZ4-compressed blobs those entries point into. Callers test a header with
 * IsPack or Head, open a handle with Open, list the entries with Read, and pass each Shader back
 * to Decode with the same handle. I/O errors and out-of-range fields give null rather than an
 * exception.
 */
using System.Buffers.Binary;
using K4os.Compression.LZ4;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.SantaMonica;

/// <summary>
/// SHDRPACK1: cabecera, tabla de shaders y a continuación sus blobs comprimidos con LZ4.
/// </summary>
public static class ShaderPack1
{
    public const int Version = 1;
    public const int HeaderSize = 96;
    public const int Record = 112;
    private const long MaxCount = 1 << 20;

    /// <summary>
    /// The magic is the first 8 bytes and the version is a little-endian u64 right after it, so a
    /// version-11 pack fails here.
    /// </summary>
    public static bool IsPack(ReadOnlySpan<byte> head)
        => head.Length >= HeaderSize
        && head[.."SHDRPACK"u8.Length].SequenceEqual("SHDRPACK"u8)
        && BinaryPrimitives.ReadUInt64LittleEndian(head[8..]) == Version;

    /// <summary>
    /// Sharing read, write and delete lets other processes change or remove the file while it is
    /// open; a missing or locked file gives null.
    /// </summary>
    public static SafeFileHandle? Open(string path)
    {
        try
        {
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The bytes actually read are added to read and only that prefix is returned, so a short file
    /// yields a short array that IsPack rejects.
    /// </summary>
    public static byte[]? Head(string path, ref long read)
    {
        using var h = Open(path);
        if (h is null)
            return null;
        var b = new byte[HeaderSize];
        try
        {
            var n = RandomAccess.Read(h, b, 0);
            read += n;
            return b[..n];
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static List<Shader>? Read(SafeFileHandle h)
    {
        try
        {
            var size = RandomAccess.GetLength(h);
            var head = new byte[HeaderSize];
            if (RandomAccess.Read(h, head, 0) != HeaderSize || !IsPack(head))
                return null;
            var count = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(32));
            // Capping count at 2^20 keeps count * 112 and the int casts below from overflowing,
            // and the whole table must fit after the header.
            if (count > MaxCount || (long)(HeaderSize + count * Record) > size)
                return null;
            var b = new byte[(int)count * Record];
            if (RandomAccess.Read(h, b, HeaderSize) != b.Length)
                return null;
            // Blob offsets count from the end of the table: with 2 entries the table is 224 bytes,
            // so an entry with offset 0 starts at byte 320.
            var payload = HeaderSize + b.Length;
            var shaders = new List<Shader>();
            for (var i = 0; i < (int)count; i++)
            {
                var e = b.AsSpan(i * Record);
                var packed = BinaryPrimitives.ReadUInt32LittleEndian(e[12..]);
                var raw = BinaryPrimitives.ReadUInt32LittleEndian(e[16..]);
                var at = payload + BinaryPrimitives.ReadUInt32LittleEndian(e[20..]);
                // One bad entry rejects the whole pack; both sizes are capped at 64 MiB, and the
                // uncompressed size must be at least 32.
                if (packed == 0 || packed > 64 << 20 || raw is < 32 or > 64 << 20 || at + packed > size)
                    return null;
                shaders.Add(new(BinaryPrimitives.ReadUInt64LittleEndian(e), BinaryPrimitives.ReadInt32LittleEndian(e[8..]), at, (int)packed, (int)raw));
            }
            return shaders;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Descomprime uno.</summary>
    public static byte[]? Decode(SafeFileHandle h, Shader s)
    {
        var blob = new byte[s.Packed];
        try
        {
            if (RandomAccess.Read(h, blob, s.Offset) != blob.Length)
                return null;
        }
        catch (IOException)
        {
            return null;
        }
        var raw = new byte[s.Size];
        // Anything other than exactly Size decoded bytes counts as failure.
        return LZ4Codec.Decode(blob, raw) == s.Size ? raw : null;
    }

    public sealed record Shader(ulong Hash, int Type, long Offset, int Packed, int Size);
}
