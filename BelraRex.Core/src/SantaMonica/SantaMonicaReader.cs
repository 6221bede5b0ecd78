/*
 * Detects which of two shader pack formats a game uses, indexes every shader container in its
 * packs, and later reads chosen shaders back by sha1. Detect probes the root pack first and then
 * the smallest packs, within a shared byte budget, trying the version 1 header before the first
 * LZ4 frame. Index picks its path from the engine version. Both paths hash each valid container,
 * remember where it lies in `located` under the game id, and fold each read pack's content stamp
 * into a SHA-1 that becomes the index hash. ReadShaders depends on `located` and runs Index first
 * when this instance has no entry for the game.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Planning;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.SantaMonica;

/// <summary>
/// Reads the shader packs (*.shaderpack) under exec\wad\pc_le, in two versions. Version 1 holds
/// DirectX 11 containers, one pool per pack. Version 11 holds LZ4-compressed DirectX 12 stages,
/// their root signatures and the programs that name both.
/// </summary>
public sealed class SantaMonicaReader : IEngineReader
{
    public const string Family = "Santa Monica";
    public const string Version = "SHDRPACK 11+RTS0";
    public const string Version1 = "SHDRPACK 1";
    /// <summary>
    /// Head and First both add what they read to one `reading` counter by ref, so this caps the
    /// bytes read across all probed packs together.
    /// </summary>
    const long DetectBudget = 16L * 1024 * 1024;
    const string Platform11 = "PCD3D_SM5";
    const string RootPack = "root.shaderpack";
    static readonly string PackDir = Path.Combine("exec", "wad", "pc_le");
    /// The stage each of a program's slots names.
    static readonly Stage[] Slots = [Stage.Vertex, Stage.Pixel, Stage.Vertex, Stage.Hull, Stage.Domain, Stage.Compute];

    public int ReaderVersion(EngineInfo engine) => engine.Version == Version ? 3 : 2;

    /// Where every shader's bytes are, remembered once Index has enumerated the packs, so
    /// ReadShaders seeks the pack files itself.
    readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    /// <summary>
    /// Offset and Size are handed back to the pack's own Read or Decode. Packed stays 0 for version
    /// 11 entries; version 1 stores the compressed size there, and ReadShaders passes it to
    /// ShaderPack1.Decode.
    /// </summary>
    public sealed record Loc(string Pack, long Offset, int Size, int Packed = 0);

    public EngineInfo? Detect(Game game)
    {
        // root.shaderpack first, then the smallest packs, within a budget of bytes read.
        var understood = Packs(game).OrderBy(f => !f.Name.Equals(RootPack, StringComparison.OrdinalIgnoreCase)).ThenBy(f => f.Length);
        long reading = 0;
        foreach (var file in understood)
        {
            // The check runs before each file, so the last file probed can push `reading` past the
            // budget.
            if (reading >= DetectBudget) break;
            var head = ShaderPack1.Head(file.FullName, ref reading);
            if (head != null && ShaderPack1.IsPack(head))
                return new EngineInfo(Family, Version1, null, "D3D11", false, null, false, false, false, false, false, null, null, null, false, false, false, false, null, false);
            // The LZ4 probe gets only what is left of the budget, not a fresh 16 MiB.
            var first = Lz4Frame.First(file.FullName, DetectBudget - reading, ref reading);
            if (first != null && ShaderPack11.IsPack(first)) return new EngineInfo(Family, Version, null, "D3D12", false, null, false, false, false, false, false, null, null, null, false, false, false, false, null, false);
        }
        return null;
    }

    /// The cap on table records read across all packs of one index.
    public long MaxRecords { get; init; } = 4L << 20;

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        // Any version other than Version1 takes the SHDRPACK 11 path below.
        if (engine.Version == Version1) return Index1(game, log, ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var shaders = new Dictionary<string, ShaderInfo>();
        var locs = new Dictionary<string, Loc>();
        var platformOf = new Dictionary<string, string>();
        // slotPool maps a program's slot key to a container sha1, and roots maps a root signature
        // key to its blob's sha1. Both keep the first pack's mapping, because later packs use
        // TryAdd.
        var slotPool = new Dictionary<ulong, string>();
        var roots = new Dictionary<ulong, string>();
        var programs = new List<(string Pack, ShaderPack11.Program Program)>();
        var ranges = new Dictionary<string, RootSig.Ranges>();
        var rootSignatures = new Dictionary<string, byte[]>();

        var packsRead = 0;
        int packsUnreadable = 0, otherVersion = 0, overCap = 0, badProgram = 0, badRoot = 0;
        // tableCapped starts at MaxRecords and Read lowers it by ref. A negative value after a
        // read marks that pack as over the cap.
        long decompressed = 0, tableCapped = MaxRecords;
        // Packs are stamped in the case-insensitive name order of the loop, so the resulting hash
        // does not depend on enumeration order.
        using var stamps = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var file in Packs(game).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            using var pack = Lz4Frame.Open(file.FullName);
            if (pack == null) { packsUnreadable++; continue; }
            var rel = GameFiles.Rel(game.InstallDir, file.FullName, file.DirectoryName, PackDir);
            ShaderPack11? read;
            // Read returns null for a pack of another version; a decompression failure counts the
            // pack as unreadable.
            try { read = ShaderPack11.Read(pack, ref tableCapped); }
            catch (InvalidDataException) { packsUnreadable++; continue; }
            if (tableCapped < 0) { overCap++; continue; }
            if (read == null) { otherVersion++; continue; }
            packsRead++;
            stamps.AppendData(Encoding.UTF8.GetBytes(ContentStamps.Of(rel, file.FullName)));

            // This pack's own containers first, and its references only once the pack is fully
            // read: a pack that fails partway leaves nothing behind.
            var shards = new List<(ulong Key, string Sha, Loc? Where, ShaderInfo? Info, string? Platform)>();
            var roots2 = new List<(ulong Key, string Sha, Loc Where, RootSig.Ranges Table, byte[] Blob)>();
            int badShard = 0, badRoot2 = 0;
            long read2 = 0;
            try
            {
                var done2 = new HashSet<string>();
                // Containers are read in ascending offset order, so reads move forward through the
                // pack.
                foreach (var s in read.Shaders.OrderBy(s => s.Offset))
                {
                    ct.ThrowIfCancellationRequested();
                    var blob = pack.Read(s.Offset, s.Size);
                    read2 += blob.Length;
                    // A container that fails validation or has a negative Kind is counted as
                    // unparseable and never gets a slot mapping.
                    if (!Dxbc.Valid(blob) || Dxbc.Kind(blob) < 0) { badShard++; continue; }
                    var h = Convert.ToHexStringLower(SHA1.HashData(blob));
                    if (locs.ContainsKey(h) || !done2.Add(h))
                    {
                        // The same container under the same sha1, parsed already.
                        shards.Add((s.Hash, h, null, null, null));
                        continue;
                    }
                    ShaderInfo? info = null;
                    // Counts are recomputed from the parsed bindings. RootSignature is cleared so
                    // it is set only later, when every program using the shader agrees on one.
                    try { var hit = ShaderContainer.Parse(blob, h, new ResourceCounts(0, 0, 0, 0, 0)); if (hit != null) info = hit with { Counts = CarvedReader.Counts(hit.Bindings), RootSignature = null }; }
                    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException) { badShard++; }
                    shards.Add((s.Hash, h, new Loc(file.FullName, s.Offset, s.Size), info, info == null ? null : CarvedReader.LanePlatform(Dxbc.WaveLanes(blob))));
                }
                foreach (var r in read.Roots)
                {
                    var doc = pack.Read(r.Offset, r.Size);
                    // Root blobs the checks reject are dropped and counted. Those that pass keep
                    // both their parsed ranges and their raw bytes.
                    if (!Dxbc.IsRootSignatureOnly(doc) || !Dxbc.RootSignatureValid(doc)) { badRoot2++; continue; }
                    roots2.Add((r.Hash, Convert.ToHexStringLower(SHA1.HashData(doc)), new Loc(file.FullName, r.Offset, r.Size), RootSig.Parse(doc), doc));
                }
            }
            catch (InvalidDataException) { packsUnreadable++; continue; }
            programs.AddRange(read.Programs.Select(p => (rel, p)));
            decompressed += read2;
            badProgram += badShard;
            badRoot += badRoot2;
            foreach (var (key, h, where, info, platform) in shards)
            {
                // The first pack to hold a sha1 keeps its location even when parsing failed. The
                // shader and its lane platform are stored only when parsing succeeded.
                if (where is not null && locs.TryAdd(h, where) && info is not null) { shaders[h] = info; if (platform is not null) platformOf[h] = platform; }
                // Slot keys are mapped only for sha1s present in `shaders`, which is why
                // `shaders[h]` lookups through slotPool further down can't miss.
                if (shaders.ContainsKey(h)) slotPool.TryAdd(key, h);
            }
            foreach (var (key, h, where, table, blob) in roots2)
            {
                locs.TryAdd(h, where);
                roots.TryAdd(key, h);
                ranges.TryAdd(h, table);
                rootSignatures.TryAdd(h, blob);
            }
        }
        if (packsRead == 0)
            throw new InvalidDataException(PackDir + ": no SHDRPACK 11 shader pack: scan the game again");

        // The root signatures each shader is used with across all programs.
        var signaturesOf = new Dictionary<string, HashSet<string>>();
        foreach (var (_, p) in programs)
            for (int i = 0; i < Slots.Length; i++)
                if (Has(p.Slots[i]) && slotPool.TryGetValue(p.Slots[i], out var h))
                {
                    if (!signaturesOf.TryGetValue(h, out var used)) signaturesOf[h] = used = new HashSet<string>();
                    // A program whose root signature key no pack has contributes "" to the set.
                    used.Add(roots.GetValueOrDefault(p.RootSignature, ""));
                }
        // A shader all of whose programs agree on one known root signature takes it.
        foreach (var (h, used) in signaturesOf)
            if (used.Count == 1)
            {
                var only = used.First();
                if (only != "") shaders[h] = shaders[h] with { RootSignature = only };
            }

        var sets = new HashSet<string>();
        int noContainer = 0, shaderMissing = 0, stageMismatch = 0, chainMismatch = 0, chainClobber = 0, notPipeline = 0, uncovered = 0;
        var map = new List<ShaderMap>();
        string? firstUncovered = null;
        foreach (var (pack, p) in programs)
        {
            // A program whose root signature no pack holds is dropped before its slots are looked
            // at.
            if (!roots.TryGetValue(p.RootSignature, out var root)) { noContainer++; continue; }
            var stages = new List<string>();
            bool complete = true;
            // The loop stops at the first slot that fails, so each bad program counts once, under
            // shaderMissing or stageMismatch.
            for (int i = 0; i < Slots.Length & complete; i++)
            {
                if (!Has(p.Slots[i])) continue;
                if (!slotPool.TryGetValue(p.Slots[i], out var h)) { shaderMissing++; complete = false; }
                else if (shaders[h].Stage != Slots[i]) { stageMismatch++; complete = false; }
                else stages.Add(h);
            }
            if (!complete) continue;
            // The slot layout is checked only after every named slot has resolved, so a program
            // with bad slots is never counted under notPipeline.
            if (!Pipeline(p.Slots)) { notPipeline++; continue; }
            var chain = Chain(stages.Select(h => shaders[h]).ToList());
            if (chain == null) { chainClobber++; continue; }
            if (chain == false) { chainMismatch++; continue; }
            // The first stage whose resources the root's ranges don't cover rejects the program.
            // The first such description found is kept for the log.
            var gap = stages.Select(h => RootSig.Uncovered(ranges[root], shaders[h].Stage, shaders[h])).FirstOrDefault(w => w != null);
            if (gap != null)
            {
                uncovered++;
                firstUncovered ??= gap;
                continue;
            }
            // The key is the sha1 of the stage sha1s sorted and joined with commas, paired with
            // the root. Programs naming the same stages under the same root in any slot order give
            // one map entry.
            var sha = CarvedReader.Sha1Hex(string.Join(',', stages.Order(StringComparer.Ordinal)));
            if (sets.Add(sha + "|" + root))
                map.Add(new ShaderMap(sha, pack, stages.Select(h => platformOf.GetValueOrDefault(h, "D3D12")).FirstOrDefault(x => x != "D3D12", "D3D12"), stages, true, root, null, null, null));
        }
        var unassigned = signaturesOf.Keys.Count(h => shaders[h].RootSignature == null);
        located[game.Id] = locs;
        var byStage = shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count());
        // Each warning or exclusion clause appears only when its count is non-zero, followed by
        // one clause per lane platform with its shader count.
        log?.Report($"{packsRead} shader packs ({decompressed / 1e9:F2} GB of containers): {shaders.Count} shaders ({string.Join(", ", byStage.Select(g => $"{g.Count()} {g.Key}"))}), {roots.Values.Distinct().Count()} root signatures; {programs.Count} programs -> {map.Count} distinct pipelines, {signaturesOf.Count - unassigned} shaders given their root signature{(unassigned > 0 ? $", {unassigned} used with several (or one no pack has) left without: their pipelines take their program's" : "")}{(uncovered > 0 ? $"; {uncovered} programs left out: their root signature doesn't cover their shaders (e.g. {firstUncovered})" : "")}{(noContainer > 0 ? $"; warning: {noContainer} programs name a root signature no pack has" : "")}{(shaderMissing > 0 ? $"; warning: {shaderMissing} programs name a shader no pack has" : "")}{(stageMismatch > 0 ? $"; warning: {stageMismatch} programs name a shader of another stage" : "")}{(notPipeline > 0 ? $"; warning: {notPipeline} programs aren't a pipeline" : "")}{(chainMismatch > 0 ? $"; {chainMismatch} programs left out: their stages don't link" : "")}{(chainClobber > 0 ? $"; {chainClobber} programs left out: a stage writes one output twice" : "")}{(badRoot > 0 ? $"; {badRoot} root signatures the runtime would reject, left out" : "")}{(otherVersion > 0 ? $"; {otherVersion} packs of another version not read" : "")}{(overCap > 0 ? $"; warning: {overCap} packs over the cap of {MaxRecords:N0} table records not read" : "")}{(packsUnreadable > 0 ? $"; warning: {packsUnreadable} packs don't decompress" : "")}{(badProgram > 0 ? $"; {badProgram} unparseable" : "")}{string.Concat(platformOf.Values.GroupBy(x => x).Select(g => $"; {g.Count()} need {g.Key}, not planned for 32-lane GPUs"))} ({sw.Elapsed.TotalSeconds:F1}s)");
        var shaHex = Convert.ToHexStringLower(stamps.GetHashAndReset());
        // D3D12 always comes first, followed by each distinct lane platform in ordinal order.
        return new ShaderIndex(shaHex, ["D3D12", .. platformOf.Values.Distinct().Order(StringComparer.Ordinal)], shaders, map, rootSignatures, null, null, null);
    }

    /// Whether a set of graphics stages links: null where a stage writes one output twice, false
    /// where a stage's inputs don't match what the one before it writes.
    internal static bool? Chain(IReadOnlyList<ShaderInfo> stages)
    {
        // Compute is dropped and the rest run vertex, hull, domain, then anything else such as
        // pixel. For stages [Pixel, Vertex], only the Vertex-to-Pixel link is checked.
        var ordered = stages.Where(x => x.Stage != Stage.Compute)
            .OrderBy(x => x.Stage switch { Stage.Vertex => 0, Stage.Hull => 1, Stage.Domain => 2, _ => 3 })
            .ToList();
        for (int i = 1; i < ordered.Count; i++)
        {
            var from = ordered[i - 1];
            var to = ordered[i];
            // Outputs are keyed by upper-cased semantic and index. A writer with two outputs under
            // one key returns null before any link check.
            var written = new Dictionary<(string, int), SigElement>();
            foreach (var output in from.Outputs)
                if (!written.TryAdd((output.Semantic.ToUpperInvariant(), output.Index), output)) return null;
            if (!Planner.Links(from, to, false)) return false;
            // Into a domain stage, the writer's output signature must also equal the domain's
            // input signature exactly.
            if (to.Stage == Stage.Domain && Planner.Sig(from.Outputs, true) != Planner.Sig(to.Inputs, true)) return false;
            // A register mismatch always fails. A component type mismatch fails only for inputs
            // with SysValue 0, because && binds tighter than ||.
            foreach (var input in to.Inputs)
                if (written.TryGetValue((input.Semantic.ToUpperInvariant(), input.Index), out var output)
                    && (input.SysValue == 0 && output.CompType != input.CompType || output.Register != input.Register))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// 0 and all-ones both mean an empty slot.
    /// </summary>
    static bool Has(ulong slot) => slot != 0 && slot != ulong.MaxValue;

    /// A compute program names nothing else; a graphics one has a vertex stage in slot 0 without
    /// slots 2 to 4, or all of slots 2 to 4 without it.
    static bool Pipeline(ulong[] s)
    {
        bool v = Has(s[0]), p = Has(s[1]), c = Has(s[2]), h = Has(s[3]), d = Has(s[4]);
        // For example, slots [v, p, 0, 0, 0, 0] give true and [v, p, c, h, d, 0] give false. [0,
        // 0, c, h, d, 0] gives true, while [0, p, 0, 0, 0, 0] gives false because it has neither a
        // vertex stage nor all three of slots 2 to 4.
        return Has(s[5]) ? !(v | p | c | h | d) : v ? !(c | h | d) : c & h & d;
    }

    /// Decodes each requested shader from the pack that holds it, checked against its sha1.
    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        // A reader that has not indexed this game yet runs Index only for its side effect on
        // `located`. Index throws when no pack can be read.
        if (!located.TryGetValue(game.Id, out var locs))
        {
            _ = Index(game, engine, null, ct);
            locs = located[game.Id];
        }
        // Pack by pack, in file order.
        if (engine.Version == Version1)
        foreach (var pack in sha1s.Where(locs.ContainsKey).Select(s => (Sha: s, Where: locs[s])).GroupBy(x => x.Where.Pack))
        {
            using var f = ShaderPack1.Open(pack.Key);
            if (f == null) continue;
            foreach (var (sha, where) in pack.OrderBy(x => x.Where.Offset))
            {
                ct.ThrowIfCancellationRequested();
                // Only Offset, Packed and Size come from the Loc; the first two fields of the
                // record are zeros.
                var decoded = ShaderPack1.Decode(f, new ShaderPack1.Shader(0, 0, where.Offset, where.Packed, where.Size));
                // A null decode or a hash mismatch is skipped silently, so the sink sees only
                // bytes that match their sha1.
                if (decoded != null && Convert.ToHexStringLower(SHA1.HashData(decoded)) == sha) sink(sha, decoded);
            }
        }
        else
        foreach (var pack in sha1s.Where(locs.ContainsKey).Select(s => (Sha: s, Where: locs[s])).GroupBy(x => x.Where.Pack))
        {
            using var f = Lz4Frame.Open(pack.Key);
            if (f == null) continue;
            foreach (var (sha, where) in pack.OrderBy(x => x.Where.Offset))
            {
                ct.ThrowIfCancellationRequested();
                byte[] decoded;
                // A decompression failure skips just that shader; the rest of the pack is still
                // read.
                try { decoded = f.Read(where.Offset, where.Size); } catch (InvalidDataException) { continue; }
                // A pack changed since it was indexed decodes to bytes that don't hash to the sha1.
                if (Convert.ToHexStringLower(SHA1.HashData(decoded)) == sha) sink(sha, decoded);
            }
        }
    }

    static IEnumerable<FileInfo> Packs(Game game)
    {
        var dir = new DirectoryInfo(GameFiles.Find(game.InstallDir, PackDir));
        // A missing pack directory yields no files, so Detect returns null and Index throws.
        if (!dir.Exists) return [];
        // AttributesToSkip is None, so hidden and system files are enumerated too.
        return GameFiles.EnumerateFiles(dir, "*.shaderpack", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None });
    }

    // ---- Version 1 ----

    ShaderIndex Index1(Game game, IProgress<string>? log, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var shaders = new Dictionary<string, ShaderInfo>();
        var locs = new Dictionary<string, Loc>();
        var provides = new List<ShaderMap>();
        int packs = 0, skipped = 0, bad = 0;
        long decompressed = 0;
        using var stamps = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var file in Packs(game).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            using var pack = ShaderPack1.Open(file.FullName);
            // A pack that won't open, or that Read rejects, counts as another version.
            List<ShaderPack1.Shader>? read = pack == null ? null : ShaderPack1.Read(pack);
            if (read == null) { skipped++; continue; }
            packs++;
            var rel = GameFiles.Rel(game.InstallDir, file.FullName, file.DirectoryName, PackDir);
            stamps.AppendData(Encoding.UTF8.GetBytes(ContentStamps.Of(rel, file.FullName)));
            var indexed = new List<string>();
            foreach (var s in read)
            {
                ct.ThrowIfCancellationRequested();
                // This sums the compressed sizes, which is why the log calls it GB read rather
                // than decompressed.
                decompressed += s.Packed;
                var blob = ShaderPack1.Decode(pack, s);
                if (blob == null || !Dxbc.Valid(blob) || Dxbc.Kind(blob) < 0) { bad++; continue; }
                var sha = Convert.ToHexStringLower(SHA1.HashData(blob));
                // The first pack holding a sha1 keeps its location, and only that copy is parsed.
                if (locs.TryAdd(sha, new Loc(file.FullName, s.Offset, s.Size, s.Packed)))
                    try
                    {
                        var hit = ShaderContainer.Parse(blob, sha, new ResourceCounts(0, 0, 0, 0, 0));
                        if (hit != null) shaders[sha] = hit with { Counts = CarvedReader.Counts(hit.Bindings) };
                    }
                    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException) { bad++; continue; }
                // A container already parsed from an earlier pack still joins this pack's list, so
                // each pack's entry names every shader it carries.
                if (shaders.ContainsKey(sha)) indexed.Add(sha);
            }
            // One map entry per pack, naming its shaders.
            if (indexed.Count > 0)
                provides.Add(new ShaderMap(CarvedReader.Sha1Hex(rel), rel, Platform11, [.. indexed.Distinct()], false, null, null, null, null));
        }
        // When no pack was read, this throws before `located` is set.
        if (packs == 0) throw new InvalidDataException(PackDir + ": no SHDRPACK 1 shader pack: scan the game again");
        located[game.Id] = locs;
        if (log != null) log.Report($"{packs} shader packs ({decompressed / 1e9:F2} GB read): {shaders.Count} DirectX 11 shaders ({string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), one pool per pack{(skipped > 0 ? $"; {skipped} packs of another version not read" : "")}{(bad > 0 ? $"; {bad} unparseable" : "")} ({sw.Elapsed.TotalSeconds:F1}s)");
        return new ShaderIndex(Convert.ToHexStringLower(stamps.GetHashAndReset()), [Platform11], shaders, provides, null, null, null, null);
    }
}
