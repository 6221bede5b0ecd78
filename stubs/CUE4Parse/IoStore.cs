// Stands in for CUE4Parse's IoStore reader (CUE4Parse.UE4.IO): reads a .utoc's header and its
// compression blocks, which is what BelraRex.Core asks of it; chunk and directory reads aren't here.
using System.Buffers.Binary;
using CUE4Parse.Encryption.Aes;
using CUE4Parse.UE4.IO.Objects;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.VirtualFileSystem;

namespace CUE4Parse.UE4.VirtualFileSystem
{
    /// <summary>A container that may need an AES key.</summary>
    public abstract class AbstractAesVfsReader(string path, FAesKey? aesKey) : IDisposable
    {
        public string Path { get; } = path;
        public FAesKey? AesKey { get; } = aesKey;

        public virtual void Dispose() { }
    }
}

namespace CUE4Parse.UE4.IO.Objects
{
    /// <summary>The .utoc format versions.</summary>
    public enum EIoStoreTocVersion : byte
    {
        Invalid = 0,
        Initial,
        DirectoryIndex,
        PartitionSize,
        PerfectHash,
        PerfectHashWithOverflow,
        OnDemandMetaData,
        RemovedOnDemandMetaData,
        ReplaceIoChunkHashWithIoHash,
    }

    /// <summary>The 144-byte header a .utoc starts with.</summary>
    public sealed class FIoStoreTocHeader
    {
        public const int Size = 144;
        public static ReadOnlySpan<byte> TocMagic => "-==--==--==--==-"u8;

        public EIoStoreTocVersion Version;
        public uint TocHeaderSize;
        public uint TocEntryCount;
        public uint TocCompressedBlockEntryCount;
        public uint TocCompressedBlockEntrySize;
        public uint CompressionMethodNameCount;
        public uint CompressionMethodNameLength;
        public uint CompressionBlockSize;
        public uint DirectoryIndexSize;
        public uint PartitionCount;
        public ulong ContainerId;
        public FGuid EncryptionKeyGuid;
        public byte ContainerFlags;
        public uint TocChunkPerfectHashSeedsCount;
        public ulong PartitionSize;
        public uint TocChunksWithoutPerfectHashCount;

        public FIoStoreTocHeader(ReadOnlySpan<byte> b)
        {
            if (b.Length < Size || !b[..16].SequenceEqual(TocMagic))
                throw new InvalidDataException("not a .utoc: its magic is wrong");
            Version = (EIoStoreTocVersion)b[16];
            TocHeaderSize = BinaryPrimitives.ReadUInt32LittleEndian(b[20..]);
            TocEntryCount = BinaryPrimitives.ReadUInt32LittleEndian(b[24..]);
            TocCompressedBlockEntryCount = BinaryPrimitives.ReadUInt32LittleEndian(b[28..]);
            TocCompressedBlockEntrySize = BinaryPrimitives.ReadUInt32LittleEndian(b[32..]);
            CompressionMethodNameCount = BinaryPrimitives.ReadUInt32LittleEndian(b[36..]);
            CompressionMethodNameLength = BinaryPrimitives.ReadUInt32LittleEndian(b[40..]);
            CompressionBlockSize = BinaryPrimitives.ReadUInt32LittleEndian(b[44..]);
            DirectoryIndexSize = BinaryPrimitives.ReadUInt32LittleEndian(b[48..]);
            PartitionCount = BinaryPrimitives.ReadUInt32LittleEndian(b[52..]);
            ContainerId = BinaryPrimitives.ReadUInt64LittleEndian(b[56..]);
            EncryptionKeyGuid = new FGuid(BinaryPrimitives.ReadUInt32LittleEndian(b[64..]), BinaryPrimitives.ReadUInt32LittleEndian(b[68..]),
                BinaryPrimitives.ReadUInt32LittleEndian(b[72..]), BinaryPrimitives.ReadUInt32LittleEndian(b[76..]));
            ContainerFlags = b[80];
            TocChunkPerfectHashSeedsCount = BinaryPrimitives.ReadUInt32LittleEndian(b[84..]);
            PartitionSize = BinaryPrimitives.ReadUInt64LittleEndian(b[88..]);
            TocChunksWithoutPerfectHashCount = BinaryPrimitives.ReadUInt32LittleEndian(b[96..]);
            // Containers from before partitions are one partition of unbounded size.
            if (Version < EIoStoreTocVersion.PartitionSize)
            {
                PartitionCount = 1;
                PartitionSize = ulong.MaxValue;
            }
        }
    }

    /// <summary>
    /// One compression block: a 40-bit offset into the .ucas, 24-bit compressed and uncompressed
    /// sizes and the index of its compression method, in 12 bytes.
    /// </summary>
    public readonly struct FIoStoreTocCompressedBlockEntry
    {
        public const int Size = 12;

        public readonly long Offset;
        public readonly uint CompressedSize;
        public readonly uint UncompressedSize;
        public readonly byte CompressionMethodIndex;

        public FIoStoreTocCompressedBlockEntry(ReadOnlySpan<byte> b)
        {
            Offset = (long)(BinaryPrimitives.ReadUInt64LittleEndian(b) & 0xFF_FFFF_FFFF);
            CompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(b[5..]) & 0xFF_FFFF;
            UncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(b[8..]) & 0xFF_FFFF;
            CompressionMethodIndex = b[11];
        }
    }

    /// <summary>The parts of a .utoc read here: its header, compression blocks and method names.</summary>
    public sealed class FIoStoreTocResource
    {
        public readonly FIoStoreTocHeader Header;
        public readonly FIoStoreTocCompressedBlockEntry[] CompressionBlocks;
        public readonly string[] CompressionMethods;

        /// <summary>
        /// Unlike CUE4Parse, which also keeps the chunk ids and offset-lengths it reads from the
        /// .utoc, this stub only steps past those tables and keeps just the header, the compression
        /// blocks and the method names.
        /// </summary>
        public FIoStoreTocResource(Stream toc)
        {
            var head = new byte[FIoStoreTocHeader.Size];
            toc.ReadExactly(head);
            Header = new FIoStoreTocHeader(head);
            if (Header.TocCompressedBlockEntrySize != FIoStoreTocCompressedBlockEntry.Size)
                throw new InvalidDataException($"compression block entries of {Header.TocCompressedBlockEntrySize} bytes");

            // Chunk ids (12 bytes each) and offset-lengths (10 bytes each) come first, then the
            // perfect-hash seeds and the chunks left out of the perfect hash, then the blocks.
            long at = Header.TocHeaderSize + Header.TocEntryCount * (12L + 10L);
            if (Header.Version >= EIoStoreTocVersion.PerfectHash)
                at += Header.TocChunkPerfectHashSeedsCount * 4L;
            if (Header.Version >= EIoStoreTocVersion.PerfectHashWithOverflow)
                at += Header.TocChunksWithoutPerfectHashCount * 4L;
            long blocksBytes = Header.TocCompressedBlockEntryCount * (long)FIoStoreTocCompressedBlockEntry.Size;
            long namesBytes = Header.CompressionMethodNameCount * (long)Header.CompressionMethodNameLength;
            if (at + blocksBytes + namesBytes > toc.Length)
                throw new InvalidDataException("the .utoc is shorter than its header says");

            toc.Position = at;
            var blocks = new byte[blocksBytes];
            toc.ReadExactly(blocks);
            CompressionBlocks = new FIoStoreTocCompressedBlockEntry[Header.TocCompressedBlockEntryCount];
            for (var i = 0; i < CompressionBlocks.Length; i++)
                CompressionBlocks[i] = new FIoStoreTocCompressedBlockEntry(blocks.AsSpan(i * FIoStoreTocCompressedBlockEntry.Size));

            var names = new byte[namesBytes];
            toc.ReadExactly(names);
            // Here index 0 holds the first stored name, whereas Unreal and CUE4Parse put None at
            // index 0 and the stored names from index 1 on, so there a block's
            // CompressionMethodIndex of 0 means uncompressed.
            CompressionMethods = new string[Header.CompressionMethodNameCount];
            for (var i = 0; i < CompressionMethods.Length; i++)
            {
                var name = names.AsSpan(i * (int)Header.CompressionMethodNameLength, (int)Header.CompressionMethodNameLength);
                var end = name.IndexOf((byte)0);
                CompressionMethods[i] = System.Text.Encoding.ASCII.GetString(end < 0 ? name : name[..end]);
            }
        }
    }
}

namespace CUE4Parse.UE4.IO
{
    /// <summary>An IoStore container (.utoc + .ucas), opened by its .utoc.</summary>
    public sealed class IoStoreReader : AbstractAesVfsReader
    {
        public readonly FIoStoreTocResource TocResource;

        /// <summary>
        /// This stub reads only the .utoc and never uses the key, whereas CUE4Parse's reader also
        /// opens the container's .ucas partitions so that chunks can be read.
        /// </summary>
        public IoStoreReader(string tocPath, FAesKey? aesKey = null) : base(tocPath, aesKey)
        {
            using var toc = new FileStream(tocPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            TocResource = new FIoStoreTocResource(toc);
        }
    }
}
