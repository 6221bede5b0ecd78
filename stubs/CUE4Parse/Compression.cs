// Stands in for CUE4Parse's codecs (CUE4Parse.Compression): zlib and gzip decompress through the
// BCL; Oodle is a native codec that can't be had here, so OodleHelper never has an instance and
// Oodle data doesn't decompress.
using System.IO.Compression;

namespace CUE4Parse.Compression;

public enum CompressionMethod
{
    None,
    Zlib,
    Gzip,
    Oodle,
    LZ4,
    Zstd,
    Unknown,
}

/// <summary>Data that doesn't decompress with the codec it names.</summary>
public class OodleException(string message) : Exception(message);

/// <summary>The native Oodle library, once loaded.</summary>
public sealed class Oodle
{
    private Oodle() { }

    /// <summary>The decompressed size, or a negative number when the data doesn't decompress.</summary>
    public long Decompress(ReadOnlySpan<byte> src, Span<byte> dst) => -1;
}

/// <summary>Finds and loads the native Oodle library.</summary>
public static class OodleHelper
{
    public const string OodleFileName = "oo2core_9_win64.dll";

    /// <summary>The loaded library: none here.</summary>
    public static Oodle? Instance { get; private set; }

    /// <summary>Loads the library at the path; the native library can't run here, so nothing loads.</summary>
    public static bool Initialize(string path) => false;
}

public static class Compression
{
    public static byte[] Decompress(byte[] compressed, int uncompressedSize, CompressionMethod method)
    {
        var uncompressed = new byte[uncompressedSize];
        Decompress(compressed, 0, compressed.Length, uncompressed, 0, uncompressedSize, method);
        return uncompressed;
    }

    public static void Decompress(byte[] compressed, int compressedOffset, int compressedSize,
        byte[] uncompressed, int uncompressedOffset, int uncompressedSize, CompressionMethod method)
    {
        var src = new MemoryStream(compressed, compressedOffset, compressedSize, writable: false);
        var dst = uncompressed.AsSpan(uncompressedOffset, uncompressedSize);
        switch (method)
        {
            case CompressionMethod.None:
                compressed.AsSpan(compressedOffset, Math.Min(compressedSize, uncompressedSize)).CopyTo(dst);
                return;
            case CompressionMethod.Zlib:
                using (var zlib = new ZLibStream(src, CompressionMode.Decompress)) zlib.ReadExactly(dst);
                return;
            case CompressionMethod.Gzip:
                using (var gzip = new GZipStream(src, CompressionMode.Decompress)) gzip.ReadExactly(dst);
                return;
            case CompressionMethod.Oodle:
                if (OodleHelper.Instance is not { } oodle)
                    throw new OodleException("Oodle isn't loaded");
                if (oodle.Decompress(compressed.AsSpan(compressedOffset, compressedSize), dst) != uncompressedSize)
                    throw new OodleException("Oodle data didn't decompress to its size");
                return;
            default:
                throw new NotSupportedException($"compression method {method}");
        }
    }
}
