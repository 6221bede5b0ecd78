// Stands in for ValvePak's Package and PackageEntry: reads Valve's VPK (versions 1 and 2) directory
// files and the data of their entries, from the directory file itself or from its numbered archives.
using System.Text;

namespace ValvePak;

/// <summary>One file of a package.</summary>
public sealed class PackageEntry
{
    /// <summary>The file's name, without its extension.</summary>
    public required string FileName { get; init; }
    /// <summary>The folder, with forward slashes; a single space for the package's root.</summary>
    public required string DirectoryName { get; init; }
    /// <summary>The extension, without its dot.</summary>
    public required string TypeName { get; init; }
    public uint CRC32 { get; init; }
    /// <summary>The first bytes of the file, kept in the directory itself.</summary>
    public byte[] SmallData { get; init; } = [];
    /// <summary>The numbered archive the rest is in, or 0x7FFF for the directory file.</summary>
    public ushort ArchiveIndex { get; init; }
    public uint Offset { get; init; }
    /// <summary>The bytes in the archive, after the small data.</summary>
    public uint Length { get; init; }

    public uint TotalLength => Length + (uint)SmallData.Length;

    public string GetFullPath()
    {
        var name = TypeName.Length > 0 ? FileName + "." + TypeName : FileName;
        return DirectoryName == " " ? name : DirectoryName + "/" + name;
    }

    public override string ToString() => GetFullPath();
}

/// <summary>A VPK package, read from its directory file (`*_dir.vpk`).</summary>
public sealed class Package : IDisposable
{
    public const uint MagicNumber = 0x55AA1234;
    public const ushort DirectoryArchive = 0x7FFF;

    private FileStream? dir;
    private readonly Dictionary<ushort, FileStream> archives = new();
    // Where the data kept in the directory file starts: right after the header and the tree.
    private long dataStart;

    /// <summary>The path without `_dir.vpk` (or `.vpk`), to which `_NNN.vpk` names the archives.</summary>
    public string? FileName { get; private set; }
    public uint Version { get; private set; }

    /// <summary>The entries by their extension (without its dot).</summary>
    public Dictionary<string, List<PackageEntry>>? Entries { get; private set; }

    public void Read(string filename)
    {
        FileName = filename.EndsWith("_dir.vpk", StringComparison.OrdinalIgnoreCase) ? filename[..^"_dir.vpk".Length]
            : filename.EndsWith(".vpk", StringComparison.OrdinalIgnoreCase) ? filename[..^".vpk".Length] : filename;
        dir = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var r = new BinaryReader(dir, Encoding.UTF8, leaveOpen: true);

        if (r.ReadUInt32() != MagicNumber)
            throw new InvalidDataException("not a VPK directory file: its magic is wrong");
        Version = r.ReadUInt32();
        var treeSize = r.ReadUInt32();
        if (Version == 2)
            r.ReadBytes(4 * 4);   // data, archive MD5, other MD5 and signature section sizes
        else if (Version != 1)
            throw new InvalidDataException($"VPK version {Version}");
        dataStart = dir.Position + treeSize;
        if (dataStart > dir.Length)
            throw new InvalidDataException("the VPK tree runs past the end of the file");

        // The tree: by extension, then by folder, then by name; an empty string ends each level.
        var entries = new Dictionary<string, List<PackageEntry>>(StringComparer.OrdinalIgnoreCase);
        for (var type = ReadString(r); type.Length > 0; type = ReadString(r))
        {
            var list = entries.TryGetValue(type, out var l) ? l : entries[type] = new();
            for (var folder = ReadString(r); folder.Length > 0; folder = ReadString(r))
                for (var name = ReadString(r); name.Length > 0; name = ReadString(r))
                {
                    var crc = r.ReadUInt32();
                    var small = r.ReadUInt16();
                    var archive = r.ReadUInt16();
                    var offset = r.ReadUInt32();
                    var length = r.ReadUInt32();
                    if (r.ReadUInt16() != 0xFFFF)
                        throw new InvalidDataException($"the VPK entry {folder}/{name}.{type} isn't terminated");
                    list.Add(new PackageEntry
                    {
                        FileName = name, DirectoryName = folder, TypeName = type == " " ? "" : type,
                        CRC32 = crc, SmallData = r.ReadBytes(small), ArchiveIndex = archive, Offset = offset, Length = length,
                    });
                }
        }
        Entries = entries;
    }

    public void ReadEntry(PackageEntry entry, out byte[] output)
    {
        output = new byte[entry.TotalLength];
        entry.SmallData.CopyTo(output, 0);
        if (entry.Length == 0) return;

        FileStream stream;
        long at = entry.Offset;
        if (entry.ArchiveIndex == DirectoryArchive)
        {
            stream = dir ?? throw new InvalidOperationException("the package isn't read");
            at += dataStart;
        }
        else if (!archives.TryGetValue(entry.ArchiveIndex, out stream!))
        {
            stream = new FileStream($"{FileName}_{entry.ArchiveIndex:D3}.vpk", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            archives[entry.ArchiveIndex] = stream;
        }
        if (at + entry.Length > stream.Length)
            throw new InvalidDataException($"the VPK entry {entry.GetFullPath()} runs past the end of its archive");
        stream.Position = at;
        stream.ReadExactly(output, entry.SmallData.Length, (int)entry.Length);
    }

    private static string ReadString(BinaryReader r)
    {
        var bytes = new List<byte>();
        for (byte b; (b = r.ReadByte()) != 0;) bytes.Add(b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    public void Dispose()
    {
        dir?.Dispose();
        foreach (var a in archives.Values) a.Dispose();
        archives.Clear();
    }
}
