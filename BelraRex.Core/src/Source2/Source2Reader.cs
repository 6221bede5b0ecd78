using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Unreal;
using ValvePak;
using ZstdSharp;

namespace BelraRex.Core.Source2;

/// <summary>
/// The reader for Source 2.
///
/// The shaders are in the `.vcs` entries of `shaders_pc_dir.vpk` ; the `_features` entries
/// are left out. The shaders don't have their own file : they are the "bytecode buffers"
/// in these entries, each holding DXBC containers.
///
/// The buffers come as zstd frames, sometimes with a dictionary that is in materialsystem2.dll.
/// </summary>
public sealed class Source2Reader : IEngineReader
{
    /// <summary>
    /// The engine family.
    /// </summary>
    public const string Family = "Source 2";

    /// <summary>
    /// The hardware the shaders are compiled for. `PC` + `Dx11` + `Sm5`.
    /// </summary>
    public const string Platform = "PCD3D_SM5";
    private const string Vpk = "shaders_pc_dir.vpk";

    // The shader file versions that are read.
    private const int MinVersion = 70;
    private const int MaxVersion = 72;

    // The header version of a shader file.
    private const int ResourceHeaderVersion = 12;

    // The size of a bytecode buffer out of a game. Pathologically high numbers must not be believed.
    private const int MaxBlock = 256 << 20;
    private static string Bin(Game game) => GameFiles.Find(game.InstallDir, @"game\bin\win64");
    public int ReaderVersion(EngineInfo engine) => 2;
    public EngineInfo? Detect(Game game)
    {
        // The engine is recognised by engine2.dll.
        if (!File.Exists(GameFiles.Find(Bin(game), "engine2.dll"))) return null;
        var renderSystem = Api(game, UnrealRhi.LaunchOptions(game));
        var vpks = Vpks(game);

        // `shaders_pc_dir.vpk` isn't there in all the games. The engine is still recognised.
        if (vpks.FirstOrDefault() is not string first)
            return new EngineInfo(Family, "", null, renderSystem, false, "no shaders_pc_dir.vpk");

        // The version of the first shader file that has one tells whether the shaders can be read.
        using var pak = Open(first);
        // Files without a readable version are skipped, so the first file that has one decides.
        // The result is null when none of them has a version.
        var version = Programs(pak).Select(e => Version(Read(pak, e))).FirstOrDefault(v => v.HasValue);
        return new EngineInfo(Family, version?.ToString() ?? "", null, renderSystem, false, version is int v && v >= MinVersion && v <= MaxVersion ? null
            : $"shader files {(version.HasValue ? $"version {version}" : "of an older layout")}: BelraRex reads versions {MinVersion} to {MaxVersion}");
    }
    public string DetectStamp(Game game, EngineInfo engine)
        => UnrealRhi.LaunchOptions(game) + "|" + string.Join(';', BootConfigs(game).Select(f => new FileInfo(f)).Select(f => $"{f.FullName}|{f.Length}|{f.LastWriteTimeUtc.Ticks}"));
    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var shaders = new Dictionary<string, ShaderInfo>();
        var byProgram = new Dictionary<string, List<string>>();
        var stamp = new StringBuilder();
        int programs = 0, combos = 0, versionSkipped = 0, formatSkipped = 0, parseSkipped = 0;
        var dicts = new Dictionaries(Bin(game));
        foreach (var path in Vpks(game))
        {
            var info = new FileInfo(path);
            var rel = GameFiles.Rel(game.InstallDir, path, path, @"game\" + GameFiles.FolderName(Path.GetDirectoryName(path)) + @"\" + Vpk);
            stamp.Append(ContentStamps.Of(rel, info.FullName));
            using var pak = Open(path);
            foreach (var entry in Programs(pak))
            {
                ct.ThrowIfCancellationRequested();
                var file = Read(pak, entry);
                if (Version(file) is not int v || v < MinVersion || v > MaxVersion) { versionSkipped++; continue; }
                // Maps are keyed by content-folder path plus program name without its platform
                // suffix, so variants of one program share a list.
                var maps = byProgram.TryGetValue(rel + ":" + Program(entry), out var m) ? m : byProgram[rel + ":" + Program(entry)] = new();
                programs++;
                // Only the first unreadable bundle is logged, to keep the log short. The rest are
                // only counted.
                foreach (var bytecode in Readable(file, dicts, ex => { if (formatSkipped++ == 0) log?.Report($"warning: {entry.GetFullPath()}: {ex.Message}"); }))
                {
                    combos++;
                    foreach (var (off, blob) in Dxbc.Containers(bytecode))
                    {
                        var sha1 = Convert.ToHexStringLower(SHA1.HashData(blob));
                        // The parse runs only for a hash not yet seen. A blob that parsed earlier
                        // in another program is still added to this program's map by the next
                        // line.
                        try { if (!shaders.ContainsKey(sha1)) if (ShaderContainer.Parse(blob, sha1, new ResourceCounts(0, 0, 0, 0, 0)) is { } s) shaders[sha1] = s with { Counts = CarvedReader.Counts(s.Bindings) }; }
                        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { parseSkipped++; }
                        // Unparseable blobs are never added to a map, so every hash in a map
                        // exists in shaders.
                        if (shaders.ContainsKey(sha1)) maps.Add(sha1);
                    }
                }
            }
        }
        // This runs after the scan, so the error lists every missing dictionary id at once instead
        // of only the first.
        if (dicts.Missing.Count > 0) throw new InvalidDataException("no zstd dictionary " + string.Join(", ", dicts.Missing.Select(d => d.ToString("x8"))) + " in game\\bin\\win64\\materialsystem2.dll");
        // Programs with no parsed shader get no map. Duplicate hashes inside one program are
        // merged here.
        var maps2 = byProgram.Where(m => m.Value.Count > 0).Select(m => new ShaderMap(
            CarvedReader.Sha1Hex(m.Key), m.Key, Platform, m.Value.Distinct().ToList(), false)).ToList();
        log?.Report($"{programs} programs, {combos} static combos -> {shaders.Count} shaders (" +
            string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}")) +
            $"), {maps2.Count} maps{(versionSkipped > 0 ? $"; {versionSkipped} files of another version left out" : "")}{(formatSkipped > 0 ? $"; the rest of {formatSkipped} files that don't read whole left out" : "")}" +
            $"{(parseSkipped > 0 ? $", {parseSkipped} unparseable" : "")} ({sw.Elapsed.TotalSeconds:F1}s)");
        if (shaders.Count == 0) throw new InvalidDataException("no DirectX 11 shader in shaders_pc_dir.vpk");
        return new ShaderIndex(CarvedReader.Sha1Hex(stamp.ToString()), new[] { Platform }, shaders, maps2);
    }
    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        var need = new HashSet<string>(sha1s); // Removed from what is left as they are found.
        var dicts = new Dictionaries(Bin(game));
        foreach (var path in Vpks(game))
        {
            using var pak = Open(path);
            foreach (var entry in Programs(pak))
            {
                ct.ThrowIfCancellationRequested();
                var file = Read(pak, entry);
                if (Version(file) is not int v || v < MinVersion || v > MaxVersion) continue;
                foreach (var bytecode in Readable(file, dicts, _ => { }))
                    foreach (var (_, blob) in Dxbc.Containers(bytecode))
                    {
                        var sha1 = Convert.ToHexStringLower(SHA1.HashData(blob));
                        // Remove returns false both for hashes that weren't asked for and for
                        // hashes already delivered, so each requested hash reaches the sink only
                        // once.
                        if (!need.Remove(sha1)) continue;
                        sink(sha1, blob);
                        // Stop as soon as everything is found, without opening the remaining
                        // packages.
                        if (need.Count == 0) return;
                    }
            }
        }
    }

    /// <summary>The `shaders_pc_dir.vpk` of the game's content folders, the core folder last.</summary>
    private static IEnumerable<string> Vpks(Game game)
    {
        var game2 = GameFiles.Find(game.InstallDir, "game");
        // OrderBy on a bool sorts false first, so the core folder comes last and the other folders
        // follow PathOrder.
        return !Directory.Exists(game2) ? [] : GameFiles.EnumerateDirectories(game2, "*", SearchOption.TopDirectoryOnly)
            .Select(d => GameFiles.Find(d, Vpk)).Where(File.Exists).OrderBy(p => Path.GetFileName(Path.GetDirectoryName(p))!.Equals("core", StringComparison.OrdinalIgnoreCase))
            .ThenBy(p => p, GameFiles.PathOrder);
    }
    private static Package Open(string path)
    {
        var pak = new Package();
        // If Read throws, the package is disposed here, because the caller's using never gets the
        // object.
        try { pak.Read(path); } catch { pak.Dispose(); throw; }
        return pak;
    }
    private static IEnumerable<PackageEntry> Programs(Package pak) => (pak.Entries?.GetValueOrDefault("vcs") ?? [])
        .Where(e => !e.FileName.EndsWith("_features", StringComparison.OrdinalIgnoreCase)); // Not shaders.

    /// <summary>The program the entry belongs to, without its platform suffix.</summary>
    private static string Program(PackageEntry e) => e.DirectoryName + "/" + Regex.Replace(e.FileName, "_pc_[0-9]+_[a-z]+$", "", RegexOptions.IgnoreCase);
    private static byte[] Read(Package pak, PackageEntry e) { pak.ReadEntry(e, out var bytes); return bytes; }

    // === The container ==========================================================================

    /// <summary>
    /// The version from the header, since the rest of the header moves with it. `null` when the
    /// entry isn't a bundle at all.
    /// </summary>
    internal static int? Version(ReadOnlySpan<byte> b)
        => b.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(b) is var size && size > b.Length || BinaryPrimitives.ReadUInt16LittleEndian(b[4..]) != ResourceHeaderVersion
            ? null : BinaryPrimitives.ReadUInt16LittleEndian(b[6..]);

    /// <summary>
    /// The readable bytecode buffers of one bundle : a bundle that doesn't read whole stops there
    /// and the error is reported, so that the shaders before it aren't lost.
    /// </summary>
    /// <returns>
    /// The uncompressed blocks, one by one. The sequence ends at the first block that doesn't
    /// read in full.
    /// </returns>
    private static IEnumerable<byte[]> Readable(byte[] b, Dictionaries dicts, Action<Exception> error)
    {
        using var blocks = Blocks(b, dicts).GetEnumerator();
        for (; ; )
        {
            bool more;
            // MoveNext is wrapped on its own because a yield return can't sit inside a try that
            // has a catch. Blocks that were already yielded stay delivered when a later one fails.
            try { more = blocks.MoveNext(); }
            catch (Exception ex) when (ex is InvalidDataException or ZstdException) { error(ex); break; }
            if (!more) break;
            yield return blocks.Current;
        }
    }
    /// <summary>The uncompressed blocks of all the buffers, in the order given.</summary>
    internal static IEnumerable<byte[]> Blocks(byte[] b, Dictionaries dicts)
    {
        // The first uint32 of the file is its header size, so block parsing starts right after it.
        // The check in Version already guarantees the file holds at least 8 bytes and that this
        // size doesn't run past its end.
        long at = BinaryPrimitives.ReadUInt32LittleEndian(b); // Its size is counted out.
        while (at < b.Length)
        {
            if (at + 12 > b.Length) throw new InvalidDataException("bytecode block header past the end of the file");
            // The kind is stored negated, so a stored -3 reads as kind 3. The 12-byte block header
            // is kind, uncompressed size and compressed size, each a little-endian int32.
            int kind = -BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan((int)at)),
                expected = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan((int)at + 4)), compressed = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan((int)at + 8));
            // Both sizes come from the file, so they are bounded before any allocation or slicing.
            // expected is capped at MaxBlock (256 MiB), and the frame must end inside the file.
            if (expected < 0 || expected > MaxBlock || compressed < 0 || at + 12 + compressed > b.Length)
                throw new InvalidDataException($"bytecode block at {at}: {compressed} bytes");
            var frame = b.AsSpan((int)at + 12, compressed);
            // The cursor moves past the frame before the kind check, but a kind other than 3 or 5
            // still ends the whole bundle through the exception.
            at += 12 + compressed;
            if (kind is not (3 or 5)) throw new InvalidDataException($"bytecode block of kind {kind}");
            // A frame whose dictionary isn't in the DLL yields nothing and is passed over
            // silently. Index reports all of these together at the end through Missing.
            if (dicts.For(frame) is { } d) { var res = new byte[expected]; if (d.Unwrap(frame, res) != expected) throw new InvalidDataException("bytecode block doesn't decode to its size"); yield return res; }
        }
    }

    /// <summary>The graphics API the game asks for, by its launch option or by its boot file.</summary>
    internal static string Api(Game game, string launch)
    {
        string Of(string flag) => flag.Equals("vulkan", StringComparison.OrdinalIgnoreCase) ? "Vulkan" : "D3D11";

        // `-dx11` | `-vulkan` on the command line.
        if (Regex.Match(launch, @"(?:^|\s)-(dx11|vulkan)\b", RegexOptions.IgnoreCase) is { Success: true } opt)
            return Of(opt.Groups[1].Value) + " (launch option)";

        // Then the boot.vcfg of the content folders.
        foreach (var f in BootConfigs(game))
        {
            string text;
            try { text = File.ReadAllText(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (Regex.Match(text, @"""DefaultRenderSystemOption""\s+""\s*-(dx11|vulkan)\b", RegexOptions.IgnoreCase) is { Success: true } m)
                return Of(m.Groups[1].Value) + " (boot.vcfg)";
        }
        // With neither a launch option nor a boot file setting, D3D11 is assumed.
        return "D3D11";
    }
    private static IEnumerable<string> BootConfigs(Game game)
        => GameFiles.Find(game.InstallDir, "game") is var game2 && Directory.Exists(game2)
            ? GameFiles.EnumerateDirectories(game2, "*", SearchOption.TopDirectoryOnly).Select(d => GameFiles.Find(d, @"cfg\boot.vcfg")).Where(File.Exists)
                .OrderBy(p => Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(p)))!.Equals("core", StringComparison.OrdinalIgnoreCase)).ThenBy(p => p, GameFiles.PathOrder)
            : [];

    /// <summary>
    /// The shared zstd dictionaries of a game, embedded in `materialsystem2.dll`:
    /// the dictionary body is found by its magic and id.
    /// </summary>
    internal sealed class Dictionaries
    {
        private string binDir;
        public const string Dll = "materialsystem2.dll";
        private const int Size = 1 << 16;
        private readonly Dictionary<uint, Decompressor?> byId;
        private byte[]? dll;
        public Dictionaries(string binDir) { this.binDir = binDir; byId = new(); Missing = new(); }

        /// <summary>The dictionaries asked for and missing from the file.</summary>
        public HashSet<uint> Missing { get; }

        public Decompressor? For(ReadOnlySpan<byte> frame)
        {
            uint id = DictionaryId(frame);
            if (byId.TryGetValue(id, out var d)) return d;
            // A frame made without a dictionary decodes with none.
            if (id == 0) return byId[id] = new Decompressor();
            // The DLL is read only on the first lookup of an id not yet cached, and is kept for
            // later ids.
            dll ??= File.ReadAllBytes(GameFiles.Find(binDir, Dll));
            Span<byte> tag = stackalloc byte[8];
            // The zstd dictionary magic, then the dictionary id.
            BinaryPrimitives.WriteUInt32LittleEndian(tag, 0xEC30A437u);

            BinaryPrimitives.WriteUInt32LittleEndian(tag[4..], id);
            int at = dll.AsSpan().IndexOf(tag);
            // A missing id is cached as null, so later frames with the same id don't scan the DLL
            // again, and the id is only recorded once. The body must also fit its full Size (64
            // KiB) inside the file.
            if (at < 0 || at + Size > dll.Length) { Missing.Add(id); return byId[id] = null; }
            d = new(); d.LoadDictionary(dll.AsSpan(at, Size)); return byId[id] = d;
        }

        /// <summary>
        /// The id of the dictionary a frame was made with : 0 for a frame without one, the one
        /// given in its header otherwise.
        /// </summary>
        internal static uint DictionaryId(ReadOnlySpan<byte> f)
        {
            if (f.Length < 5 || BinaryPrimitives.ReadUInt32LittleEndian(f) != 0xFD2FB528u)
                throw new InvalidDataException("bytecode block isn't a zstd frame");
            byte descriptor = f[4]; // Directly behind the 4-byte magic
            // The frame header is the 4-byte magic, the descriptor byte, then a window byte only
            // when the single-segment bit (0x20) is clear. So the dictionary id starts at offset 5
            // or 6.
            int idAt = 5 + ((descriptor & 0b0010_0000) == 0 ? 1 : 0); // The window descriptor is left out for a single segment.

            // The size of the dictionary id field in the descriptor.
            int idSize = (descriptor & 0b11) switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
            if (f.Length < idAt + idSize) throw new InvalidDataException("bytecode block's zstd header is cut short");
            return idSize switch
            {
                0 => 0,
                1 => f[idAt],
                2 => BinaryPrimitives.ReadUInt16LittleEndian(f[idAt..]),
                _ => BinaryPrimitives.ReadUInt32LittleEndian(f[idAt..])
            };
        }
    }
}
