using System.Buffers.Binary;
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Planning;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.BlackSpace;

/// <summary>
/// BlackSpace D3D12 shader cache: the shadercache__/d3d12/windows folder named by a numbered
/// archive directory's 0.pamt, its entries stored in .paz files beside it.
///
/// A .padxil entry is a PASC container whose u32 at offset 16 points to its DXBC. A .pars entry,
/// opened with the key set through <see cref="SetKey"/>, is a pass's root signature. The pass of a
/// shader is the hex uint32 at the start of its file name; pass names come from the executable's
/// image (see <see cref="PassNames"/>) or the rules file.
///
/// Family is <see cref="Family"/>; Format is <see cref="Format"/>.
/// </summary>
public sealed class BlackSpaceReader : IEngineReader
{
    public const string Family = "BlackSpace";
    public const string Format = "padxil";
    public const string ShaderDir = "shadercache__/d3d12/windows";
    private const int IndexVersion = 1;
    private const int HeaderSize = 36;

    /// Per game: where each shader container sits and the root signatures, saved as the index is built.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        (IReadOnlyDictionary<string, Loc> Located, IReadOnlyDictionary<string, byte[]> Roots)> located = new();

    private readonly BlackSpaceKeys keys;

    public BlackSpaceReader(string dataDir) => keys = new BlackSpaceKeys(dataDir);

    public static bool NeedsKey(EngineInfo e) => e != null && e.Family == Family && e.Version == Format;
    public int ReaderVersion(EngineInfo engine) => 2;

    /// <summary>Sets the key for <see cref="NeedsKey"/> engines once it opens one of the game's root signatures.</summary>
    public bool SetKey(Game game, string key) => keys.Set(game, key, k => Opens(game, k));

    /// Whether a key opens any of this game's encrypted .pars entries to a valid root signature.
    private bool Opens(Game game, byte[] key)
    {
        // Both the install root and its shader .pamt are needed; without either one, no key can be
        // checked.
        string root = Root(game), idx = root == null ? null : ShaderPamt(root);
        if (root == null || idx == null) return false;
        Pamt pamt;
        try { pamt = Pamt.Read(idx); } catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { return false; }
        string group = Path.GetDirectoryName(idx);
        return pamt.Files.Where(IsKeyedPars).Any(f => RootSignature(group, f, key, pamt.KeyByte) != null);
    }

    /// <summary>The install folder holding meta/0.papgt: the game's install folder, else two levels
    /// up from the executable.</summary>
    private static string Root(Game game) => new[] { game.InstallDir, Path.GetDirectoryName(Path.GetDirectoryName(game.ExePath)) }
        .FirstOrDefault(d => d != null && File.Exists(Path.Combine(d, "meta", "0.papgt")));

    /// <summary>The first four-digit directory, in ordinal order, whose 0.pamt names the shader folder.</summary>
    private static string ShaderPamt(string root)
    {
        foreach (string dir in Directory.EnumerateDirectories(root, "*", new EnumerationOptions { IgnoreInaccessible = true }).Order(StringComparer.Ordinal))
        {
            string pamt = Path.Combine(dir, "0.pamt"), name = Path.GetFileName(dir);
            if (name is { Length: 4 } && name.All(char.IsAsciiDigit) && File.Exists(pamt))
                try { if (Pamt.FolderNames(pamt).Contains(ShaderDir)) return pamt; }
                catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// The stamp changes with the stored key, so setting a key makes detection run again; an empty
    /// stamp means no install was found.
    /// </summary>
    public string DetectStamp(Game game, EngineInfo engine) => Root(game) == null ? "" : "paz:" + keys.KeyStamp(game);

    /// <summary>The shader archive's .pamt and whether the stored key opens its root signatures.
    /// Null when no install is found.</summary>
    public EngineInfo Detect(Game game)
    {
        string root = Root(game);
        if (root == null) return null;
        string idx = ShaderPamt(root);
        // An install without a shader archive is still reported as this family, but marked as
        // unusable with the reason.
        if (idx == null) return new EngineInfo(Family, "-", null, "D3D12", false, "no D3D12 shader cache in its archives");
        Pamt pamt;
        try { pamt = Pamt.Read(idx); }
        catch (InvalidDataException e) { return new EngineInfo(Family, "-", null, "D3D12", false, $"its shader archive doesn't open ({e.Message})"); }
        byte[] key = keys.Stored(game);
        // Verified the way Index verifies every .pars entry: the unwrapped bytes are a root signature.
        bool opens = key != null && pamt.Files.Where(IsKeyedPars).Any(f => RootSignature(Path.GetDirectoryName(idx), f, key, pamt.KeyByte) != null);
        // +RTS0 marks that the stored key opens at least one root signature.
        return new EngineInfo(Family, Format + (opens ? "+RTS0" : ""), null, "D3D12");
    }

    private static bool IsPars(string p) => p.StartsWith(ShaderDir + "/", StringComparison.Ordinal) && p.EndsWith(".pars", StringComparison.Ordinal);
    private static bool IsKeyedPars(Pamt.Entry e) => IsPars(e.Path) && e.Encryption == 3;
    private static bool IsShader(string p) => p.StartsWith(ShaderDir + "/", StringComparison.Ordinal) && p.EndsWith(".padxil", StringComparison.Ordinal);

    private static string PazOf(string group, Pamt.Entry e) => Path.Combine(group, $"{e.Paz}.paz");

    /// <summary>A file handle for positioned reads, shared for reading, writing and deleting.</summary>
    private static SafeFileHandle OpenPaz(string path) => File.OpenHandle(
        path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
        FileOptions.None, 0);

    /// <summary>A pars entry unwrapped with the stored key: only a root signature opens to one, so the
    /// bytes either validate as an RTS0 container or the key isn't right.</summary>
    private static byte[] RootSignature(string group, Pamt.Entry e, byte[] keyBase, byte keyByte)
    {
        try
        {
            using var stream = OpenPaz(PazOf(group, e));
            byte[] bytes = Pamt.Open(stream, e, keyBase, keyByte, out _);
            return bytes != null && Dxbc.IsRootSignatureOnly(bytes) && Dxbc.RootSignatureValid(bytes) ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The container's DXBC, which must fill the rest of the container at its own declared
    /// size. Null when the tag or that DXBC isn't there.</summary>
    internal static byte[] Container(byte[] padxil)
    {
        if (padxil.Length < HeaderSize || !padxil.AsSpan(0, 4).SequenceEqual("PASC"u8)) return null;
        uint at = BinaryPrimitives.ReadUInt32LittleEndian(padxil.AsSpan(16));
        // The offset must lie past the 36-byte header and inside the entry; the DXBC then runs
        // from there to the end, and Container checks that its declared size matches that length
        // exactly.
        if (at < HeaderSize || at >= padxil.Length) return null;
        byte[] dxbc = padxil[(int)at..];
        return Dxbc.HeaderSize(dxbc) != dxbc.Length || !Dxbc.Valid(dxbc) ? null : dxbc;
    }

    /// <summary>Each shader's pass is the hex uint32 before its underscore: 931ca10e_0_VS.</summary>
    internal static uint? PassOf(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // The name must be eight hex digits followed by an underscore, as in 931ca10e_0_VS; any
        // other name has no pass.
        if (name.IndexOf('_') != 8 || !uint.TryParse(name.AsSpan(0, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out uint pass))
            return null;
        return pass;
    }

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, CancellationToken ct) =>
        Index(game, engine, log, null, ct);

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, IProgress<(int, int)> progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        string root = Root(game) ?? throw new InvalidDataException("not a BlackSpace install: scan the game again");
        string idx = ShaderPamt(root) ?? throw new InvalidDataException("no D3D12 shader cache in its archives");
        string group = Path.GetDirectoryName(idx);
        byte[] pamtBytes = Pamt.Bytes(idx);
        Pamt pamt = Pamt.Parse(pamtBytes);
        byte[] key = keys.Stored(game);

        // The shader folder's .padxil and .pars entries, in archive order.
        var entries = pamt.Files.Where(f => IsShader(f.Path) || IsPars(f.Path)).OrderBy(f => f.Paz).ThenBy(f => f.Offset).ToList();
        var shaders = new Dictionary<string, ShaderInfo>();
        var located = new Dictionary<string, Loc>();
        var passes = new Dictionary<uint, HashSet<string>>();
        var passRoots = new Dictionary<string, string>();
        var lanes = new Dictionary<string, string>();
        var roots = new Dictionary<string, byte[]>();
        var skipped = new Dictionary<string, int>();
        int containers = 0, unparsed = 0, noRoot = 0, done = 0;
        var archives = new Dictionary<int, SafeFileHandle>();
        try
        {
            foreach (var f in entries)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((++done, entries.Count));
                // Handles stay open across the loop and are all released in the finally below,
                // including on cancellation or a throw.
                if (!archives.TryGetValue(f.Paz, out SafeFileHandle archive)) archives[f.Paz] = archive = OpenPaz(PazOf(group, f));
                if (IsPars(f.Path))
                {
                    // With no key the shaders are still indexed; only the root signatures are
                    // missing, and no pass can link to one.
                    if (key == null) continue;   // without a key the .pars entries stay closed
                    // Only entries of encryption 3 with compression 0 or 2 open here; the rest are
                    // counted by kind.
                    string skip = f.Encryption == 0 ? "a root signature not encrypted"
                                : f.Encryption != 3 ? $"encryption {f.Encryption}"
                                : f.Compression is not (0 or 2) ? $"compression {f.Compression}"
                                : null;
                    if (skip != null) { skipped[skip] = skipped.GetValueOrDefault(skip) + 1; continue; }
                    byte[] bytes = Pamt.Open(archive, f, key, pamt.KeyByte, out _);
                    // The payload must be a root signature of its own: anything else marks a wrong key.
                    if (bytes is null || !Dxbc.IsRootSignatureOnly(bytes) || !Dxbc.RootSignatureValid(bytes)) { noRoot++; continue; }
                    string rs = Convert.ToHexStringLower(SHA1.HashData(bytes));
                    roots[rs] = bytes;
                    // The pars file name, without its extension, is the pass's root signature
                    // name; PassNames and RulesNames match against these, and rootOf uses them.
                    passRoots[Path.GetFileNameWithoutExtension(f.Path)] = rs;
                    continue;
                }
                byte[] bs = Pamt.Open(archive, f, key, pamt.KeyByte, out string why);
                if (bs == null) { skipped[why] = skipped.GetValueOrDefault(why) + 1; continue; }
                byte[] container = Container(bs);
                if (container == null) { unparsed++; continue; }
                containers++;
                string sha1 = Convert.ToHexStringLower(SHA1.HashData(container));
                // Only the first location of identical container bytes is kept and parsed; later
                // copies fall through to the pass step, so a shared shader is still added to every
                // pass it appears in.
                if (located.TryAdd(sha1, new Loc(PazOf(group, f), f, pamt.KeyByte)))
                    try
                    {
                        if (Unreal.ShaderContainer.Parse(container, sha1) is { } info)
                        {
                            shaders[sha1] = info with { Counts = CarvedReader.Counts(info.Bindings) };
                            // A compute shader's wave lane count picks its platform.
                            if (info.Stage == Stage.Compute && CarvedReader.LanePlatform(Dxbc.WaveLanes(container)) is { } platform)
                                lanes[sha1] = platform;
                        }
                    }
                    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException) { unparsed++; }
                // A container that failed to parse stays out of every pass, so the maps never
                // refer to a shader missing from shaders.
                if (shaders.ContainsKey(sha1))
                {
                    // A file name without a hex pass prefix is put in pass 0.
                    uint pass = PassOf(f.Path) ?? 0;
                    if (!passes.TryGetValue(pass, out var set)) passes[pass] = set = new HashSet<string>();
                    set.Add(sha1);
                }
            }
        }
        finally { foreach (var archive in archives.Values) archive.Dispose(); }
        if (shaders.Count == 0) throw new InvalidDataException($"no shader in {GameFiles.Rel(root, idx)}");

        // Pass names from the executable's image, checked against the pass hashes.
        var names = PassNames(game.ExePath, passRoots.Keys.ToHashSet(), passes.Keys.ToHashSet());
        string rootOf(uint pass)
            => names.TryGetValue(pass, out string n) ? passRoots.GetValueOrDefault(n) : null;

        // Names the image missed, from the rules file.
        int rules = RulesNames(RulesFile.Current.PassNamesFor(engine)?.PassNames, names, passRoots.Keys.ToHashSet(), passes.Keys.ToHashSet());
        string nameList = string.Join(' ', names.OrderBy(n => n.Key).Select(n => $"{n.Key:x8}={n.Value}"));

        // A shader shared by passes links to a root signature only when all its passes agree on one.
        var seen = new Dictionary<string, HashSet<string>>();
        foreach (var (pass, set) in passes)
            foreach (string sha1 in set)
                (seen.TryGetValue(sha1, out var r) ? r : seen[sha1] = new HashSet<string>()).Add(rootOf(pass));
        foreach (var (sha1, roots2) in seen)
            if (roots2.Count == 1 && roots2.Single() is { } root2)
                shaders[sha1] = shaders[sha1] with { RootSignature = root2 };

        var maps = Maps(passes, shaders, p => names.TryGetValue(p, out string n) ? n : p.ToString("x8"), rootOf, sha1 => lanes.GetValueOrDefault(sha1, "D3D12"));

        // This is stored before the log and hash so that ReadShaders can find the entries; it
        // replaces any earlier index of the same game.
        this.located[game.Id] = (located, roots);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The index hash covers the format version, the raw .pamt bytes, the pass-to-root pairs in
        // ordinal order and the resolved names, so a change to any of these gives a new index id.
        h.AppendData(Encoding.UTF8.GetBytes($"{Family} {IndexVersion}\n"));
        h.AppendData(pamtBytes);
        // Ordinal ordering keeps the hash independent of dictionary order and of culture.
        h.AppendData(Encoding.UTF8.GetBytes(string.Join(' ', passRoots.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}")) + "\n"));
        h.AppendData(Encoding.UTF8.GetBytes(nameList + "\n"));
        int linked = shaders.Values.Count(s => s.RootSignature != null);
        log?.Report($"{GameFiles.Rel(root, idx)}: {containers} shader containers, {shaders.Count} shaders ({string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), {shaders.Values.Count(s => s.InlineRayTracing)} tracing rays inline, {passes.Count} render passes, {names.Count} named{(rules > 0 ? $" ({rules} by the rules)" : "")}" +
            (key == null ? "; root signatures: none, no key for its .pars files" : $"; {roots.Count} root signatures, {linked} shaders with theirs" + (noRoot > 0 ? $"; warning: {noRoot} .pars files aren't root signatures (a wrong key?), their passes have none" : ""))
            + string.Concat(skipped.Select(s => $"; warning: {s.Value} entries skipped ({s.Key})")) + (unparsed > 0 ? $"; {unparsed} unparseable" : "") + (pamt.Oversized > 0 ? $"; warning: {pamt.Oversized} entries over 64 MB not read" : "") +
            $" ({sw.Elapsed.TotalSeconds:F1}s)");
        string sha = Convert.ToHexStringLower(h.GetHashAndReset());
        var platforms = new List<string> { "D3D12" };
        platforms.AddRange(lanes.Values.Distinct().Order(StringComparer.Ordinal));
        return new ShaderIndex(sha, platforms, shaders, maps, roots);
    }

    /// <summary>The maps: each pass's graphics shaders together and its compute shaders one by one,
    /// each compute shader with its pass's root signature listed once.</summary>
    internal static List<ShaderMap> Maps(Dictionary<uint, HashSet<string>> passes, IReadOnlyDictionary<string, ShaderInfo> shaders,
        Func<uint, string> name, Func<uint, string> rootOf, Func<string, string> platform = null)
    {
        var maps = new List<ShaderMap>();
        // A compute shader gets one map for each distinct root signature, so the same shader
        // listed in several passes with the same root is mapped only once. Its id hashes the
        // shader together with the root, so the same shader under a different root gets a map of
        // its own.
        var computes = new HashSet<(string Shader, string Root)>();
        foreach (var (pass, set) in passes.OrderBy(p => p.Key))
        {
            string pname = name(pass);
            var graphics = set.Where(h => shaders[h].Stage != Stage.Compute).Order(StringComparer.Ordinal).ToList();
            // A graphics map id depends only on the family and the pass hash, so it stays the same
            // across rebuilds.
            if (graphics.Count > 0) maps.Add(new ShaderMap(CarvedReader.Sha1Hex($"{Family}|{pass:x8}"), pname, "D3D12", graphics, false, rootOf(pass)));
            foreach (string cs in set.Where(h => shaders[h].Stage == Stage.Compute).Order(StringComparer.Ordinal))
                if (computes.Add((cs, rootOf(pass))))
                    maps.Add(new ShaderMap(CarvedReader.Sha1Hex(cs + "|" + rootOf(pass)), pname, platform?.Invoke(cs) ?? "D3D12", new[] { cs }, true, rootOf(pass)));
        }
        return maps;
    }

    /// <summary>Fills pass hashes the name table missed from the rules' own table; a name counts
    /// only once its own hash reproduces the pass and it's one of this archive's root signatures.</summary>
    internal static int RulesNames(IReadOnlyDictionary<string, string> table, Dictionary<uint, string> found, IReadOnlySet<string> lower, IReadOnlySet<uint> wanted)
    {
        int added = 0;
        foreach (var (hex, name) in table ?? new Dictionary<string, string>())
            if (uint.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, null, out uint pass)
                && wanted.Contains(pass) && !found.ContainsKey(pass)
                && PazCrypto.Hash(name, PazCrypto.Seed) == pass && lower.Contains(name.ToLowerInvariant()))
            { found[pass] = name.ToLowerInvariant(); added++; }
        return added;
    }

    /// <summary>Resolves pass hashes from the game executable's image: every run of word characters
    /// whose length fits a root signature name is hashed with PazCrypto.Hash(810718) and kept when
    /// its hash is one of the wanted passes and its lower case is a root signature name.</summary>
    internal static Dictionary<uint, string> PassNames(string exe, IReadOnlySet<string> lower, IReadOnlySet<uint> wanted)
    {
        var found = new Dictionary<uint, string>();
        // With no root signature names or no passes nothing can match; this also keeps Min and Max
        // off an empty set, which would throw.
        if (lower.Count == 0 || wanted.Count == 0) return found;
        int min = lower.Min(n => n.Length), max = lower.Max(n => n.Length);
        void test(ReadOnlySpan<byte> w)
        {
            // Runs shorter or longer than every root signature name can't match one, so they are
            // rejected before any string is built or hashed.
            if (w.Length < min || w.Length > max) return;
            string name = Encoding.ASCII.GetString(w);
            // The name has to be a .pars file name (the set is lower case) before it is hashed, so
            // a hash collision on a random word can't name a pass.
            if (!lower.Contains(name.ToLowerInvariant())) return;
            uint hash = PazCrypto.Hash(w, PazCrypto.Seed);
            if (wanted.Contains(hash)) found[hash] = name.ToLowerInvariant();
        }
        static bool IsWord(byte b) => b >= 'A' && b <= 'Z' || b >= 'a' && b <= 'z' || b >= '0' && b <= '9' || b == '_';
        // The image is read 8 MB at a time, a run split across reads kept whole.
        try
        {
            using var image = new FileStream(exe, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            const int Chunk = 8 << 20;
            // The buffer holds a full chunk plus the longest carried run (at most max bytes) and
            // one spare byte, so a read after a carry still has room for a whole chunk.
            var buf = new byte[Chunk + max + 1];
            int kept = 0;
            bool skip = false;
            while (true)
            {
                int n = image.Read(buf, kept, buf.Length - kept);
                // start at -2 means the previous read ended inside an over-long run, so the bytes
                // up to the first non-word byte belong to that run and are never tested. start at
                // 0 means a cut run was moved to the front and continues from there; -1 means no
                // run is open.
                int lim = kept + n, start = skip ? -2 : kept > 0 ? 0 : -1;
                for (int i = kept; i < lim; i++)
                    if (IsWord(buf[i])) { if (start == -1) start = i; }
                    else { if (start >= 0) test(buf.AsSpan(start, i - start)); start = -1; }
                // A zero-byte read is the end of the image; a run reaching the very end has no
                // closing byte, so it is tested here before the loop stops.
                if (n == 0) { if (start >= 0) test(buf.AsSpan(start, lim - start)); break; }
                // A run still open when the read ends is carried over only if it could still fit a
                // name. For example, with a longest root signature name of 40 and 50 word bytes
                // open, the run is dropped and the next read keeps skipping until a non-word byte.
                skip = start == -2 || start >= 0 && lim - start > max;   // a run longer than any name: skipped whole
                kept = start >= 0 && !skip ? lim - start : 0;
                if (kept > 0) buf.AsSpan(start, kept).CopyTo(buf);        // a run cut by the read, moved to the front
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        // If this game hasn't been indexed in this process, indexing runs first, silently, to
        // learn the entry locations.
        if (!located.TryGetValue(game.Id, out var at)) { Index(game, engine, null, ct); at = located[game.Id]; }
        foreach (string sha1 in sha1s)
            if (at.Roots.TryGetValue(sha1, out var root)) sink(sha1, root);
        byte[] key = keys.Stored(game);
        var byPaz = sha1s.Where(at.Located.ContainsKey).Select(s => (Sha1: s, Loc: at.Located[s])).GroupBy(x => x.Loc.Paz);
        foreach (var block in byPaz)
        {
            SafeFileHandle archive;
            try { archive = OpenPaz(block.Key); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            using (archive)
                foreach (var (sha1, loc) in block.OrderBy(x => x.Loc.Entry.Offset))
                {
                    ct.ThrowIfCancellationRequested();
                    byte[] bytes = Pamt.Open(archive, loc.Entry, key, loc.KeyByte, out _);
                    if (bytes == null) continue;   // an entry that doesn't open is left out
                    byte[] container = Container(bytes);
                    // The container is hashed again, so an archive that changed since indexing
                    // gives nothing rather than different bytes under an old hash.
                    if (container != null && Convert.ToHexStringLower(SHA1.HashData(container)) == sha1)
                        sink(sha1, container);
                }
        }
    }

    public sealed record Loc(string Paz, Pamt.Entry Entry, byte KeyByte);
}
