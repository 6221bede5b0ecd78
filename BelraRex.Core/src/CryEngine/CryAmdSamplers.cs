/*
 * Builds per-build static sampler tables and vertex-format substitutions for a CryEngine game and
 * applies them to a list of pipeline records. Stamp fingerprints an install from its version and
 * two entry CRCs in the shader pak. For and Formats look that stamp up in Tables and FormatTables,
 * and Suffixed hashes both results into a short bundle-key suffix, so any change to them changes
 * the key. Apply rewrites C/G/P/S records onto new root signatures built from learned samplers,
 * uses Guess to fill unlearned places, and appends 'B' rows for those signatures. ReadFormats
 * turns learned format lines into substitution maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelraRex.Core.Planning;

namespace BelraRex.Core.CryEngine;

/// Per game build: learned sampler descriptors for root-signature
/// placements, the vertex-format substitutions that go with them, and
/// the bundle key suffix that fingerprints both.
public static class CryAmdSamplers
{
    /// <summary>
    /// Prefix of every non-empty value Suffixed returns; a dot and eight characters of a hash
    /// follow it.
    /// </summary>
    public const string Suffix = "+amdsamplers";

    /// <summary>
    /// Stamp key under which both Tables and FormatTables hold their only shown entries; it has the
    /// shape Stamp produces.
    /// </summary>
    internal const string HuntBuild = "25749579/782765cb/0046e347";

    /// <summary>
    /// Path of the shader pak relative to the install directory; Stamp reads two entry CRCs from
    /// it.
    /// </summary>
    private const string Pak = "engine/shadercache.pak";

    /// <summary>
    /// As shown, LabGuessOff returns false for every kind, so GuessPlaces and GuessFormats are both
    /// true. Apply reads GuessPlaces only when its guess argument is null.
    /// </summary>
    public static bool GuessPlaces => !LabGuessOff("places");
    public static bool GuessFormats => !LabGuessOff("formats");
    static bool LabGuessOff(string kind)
    {
        return false;
    }

    /// Per (register, space): the sampler most places carry, ties broken
    /// by candidate order. A place with no row gets EngineDefault and is
    /// flagged as guessed by default.
    public static Func<CryAmdLearn.Place, (CrySampler, bool)> Guess(
        IReadOnlyDictionary<CryAmdLearn.Place, CrySampler> table)
    {
        // Candidate order breaks ties, and a sampler absent from the candidate list sorts after
        // every listed one via int.MaxValue.
        var cands = CrySampler.Candidates();
        // Layout is ignored here, so a sampler learned for one layout stands in for the same
        // register and space on any other. Example, if CrySampler compares by value: register 5,
        // space 0 has three Tables rows with (0, 3, 3, 3, ...) and one with (21, 3, 3, 3, ...), so
        // any unlearned (5, 0) place gets the former.
        var common = table.GroupBy(x => (x.Key.Register, x.Key.Space))
            .ToDictionary(g => g.Key, g => g
                .Select(x => x.Value)
                .GroupBy(c => c).OrderByDescending(c => c.Count())
                .ThenBy(c => cands.IndexOf(c.Key) is var i && i >= 0
                    ? i : int.MaxValue)
                .First().Key);
        // The bool reports a fallback to EngineDefault, which Apply counts as kind 2
        // (guessedByDefault); a hit in common is still a guess but returns false.
        return p => common.TryGetValue((p.Register, p.Space), out var c)
            ? (c, false) : (EngineDefault, true);
    }

    /// The build's fingerprint: the game version plus the CRCs of the
    /// resource-layout and pipeline-state caches inside the shader pak.
    public static string? Stamp(Game game)
    {
        string? version = game.Version;
        // A missing version, a missing pak, an unreadable archive or a missing entry each yields
        // null, which For treats as no table.
        if (string.IsNullOrEmpty(version)) return null;
        string pak = Path.Combine(game.InstallDir, Pak);
        if (!File.Exists(pak)) return null;
        // A using declaration on a null reference disposes nothing, so a null archive falls
        // through to the null checks below.
        using var zip = BelraRex.Core.Swarm.SwarmReader.Open(pak, out _);
        uint? lay = zip is null ? null : Crc(zip, CryLayouts.Entry);
        uint? pso = zip is null ? null : Crc(zip, CryLayouts.PipelineEntry);
        // Each CRC prints as eight lowercase hex digits, giving version/xxxxxxxx/xxxxxxxx, the
        // same shape as HuntBuild.
        return lay is { } l && pso is { } p ? $"{version}/{l:x8}/{p:x8}" : null;
    }

    /// <summary>
    /// Matches the first entry whose full path equals the name ignoring case; a missing entry
    /// yields null rather than throwing.
    /// </summary>
    static uint? Crc(ZipArchive zip, string name) => zip.Entries
        .FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Crc32;

    /// The bundle key suffix for the build's sampler table and formats,
    /// or "" when the build has no table.
    public static string Suffixed(Game game, IReadOnlyDictionary<ulong, CryLayout> shipped,
        IReadOnlyDictionary<string, IReadOnlyDictionary<CryAmdLearn.Place, CrySampler>>? tables = null)
    {
        var table = For(game, shipped, tables);
        if (table is null) return "";
        // Stamp is recomputed here after For has already found it non-null. An unknown stamp still
        // gets the built-in serialized formats and no compute formats, and these enter the hash.
        var (serialized, compute) = Formats(Stamp(game), game.InstallDir);
        // One line per learned place ('p', the layout as 16 hex digits, then the sampler
        // descriptor at visibility 0) and one per format substitution ('f' serialized, 'g'
        // compute). Ordinal sorting makes the hash independent of dictionary enumeration order.
        var rs = table.Select(x => $"p {x.Key.Layout:x16} {PsoDb.Hex(x.Value.Desc(x.Key.Register, x.Key.Space, 0))}")
            .Concat(serialized.Select(x => $"f {x.Key:x16} {string.Join(';', x.Value)}")
            .Concat(compute.Select(x => $"g {x.Key:x16} {string.Join(';', x.Value)}")))
            .Order(StringComparer.Ordinal);
        // SHA-1 over the newline-joined lines, cut to eight hex characters, so any change to a
        // sampler or format row changes the suffix.
        return Suffix + "." + PsoDb.Hex(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join('\n', rs)))).Substring(0, 8);
    }

    /// Per-build vertex-format substitutions, keyed by stamp: serialized
    /// layouts and compute layouts.
    public static readonly IReadOnlyDictionary<string, (IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]> serialized,
        IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]> compute)> FormatTables =
        new Dictionary<string, (IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]>, IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]>)>
        {
            // HuntBuild has two serialized substitutions and one compute one; the last argument to
            // Full is the qtangents flag, as ReadFormats passes it.
            [HuntBuild] = (new Dictionary<ulong, PsoDb.LayoutElem[]>
            {
                [14787055913299975607] = CryVertexLayouts.Full(CryVertexLayouts.Bases[8].Item2, CryVertexLayouts.Tangents.Short, false),
                [17729010747867329692] = CryVertexLayouts.Full(CryVertexLayouts.Bases[1].Item2, CryVertexLayouts.Tangents.Short, false),
            }, new Dictionary<ulong, PsoDb.LayoutElem[]>
            {
                [11965463236956887553] = CryVertexLayouts.Full(
                    CryVertexLayouts.Bases[0].Item2, CryVertexLayouts.Tangents.Short, true),
            }),
        };

    /// The build's recorded format tables, or the built-in serialized
    /// formats and no compute formats.
    internal static (IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]> serialized,
        IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]> compute) Formats(string stamp, string installDir) =>
        FormatTables.TryGetValue(stamp, out var t) ? t
            : (CryEngineReader.BuiltInFormats, new Dictionary<ulong, PsoDb.LayoutElem[]>());

    /// The build's learned sampler table, or null when nothing is shipped
    /// or the build has no stamp.
    public static IReadOnlyDictionary<CryAmdLearn.Place, CrySampler>? For(Game game,
        IReadOnlyDictionary<ulong, CryLayout> shipped,
        IReadOnlyDictionary<string, IReadOnlyDictionary<CryAmdLearn.Place, CrySampler>>? tables = null)
    {
        // Both conditions must hold, and a stamp missing from the chosen tables also yields null
        // through GetValueOrDefault.
        if (shipped.Count == 0 || Stamp(game) is not { } stamp) return null;
        // A tables argument replaces the built-in Tables entirely rather than merging with it.
        return (tables ?? Tables).GetValueOrDefault(stamp);
    }

    /// Rebinds planned pipelines onto root signatures whose static
    /// samplers come from the table (or Guess), appending one 'B' row per
    /// new root signature. Returns null for the body when nothing changed.
    public static (List<PsoDb.Rec> body, SortedDictionary<string, int> counts) Apply(
        IReadOnlyList<PsoDb.Rec> body, IReadOnlyDictionary<ulong, CryLayout> layouts,
        IReadOnlyDictionary<CryAmdLearn.Place, CrySampler> table,
        IReadOnlySet<ulong>? named = null, bool? guess = null)
    {
        // An explicit guess overrides GuessPlaces. When it is false, a layout with any unlearned
        // place is marked '?' instead of being guessed.
        bool places = guess ?? GuessPlaces;
        var best = Guess(table);
        var counts = new SortedDictionary<string, int>();
        void count(string k, int n = 1) => counts[k] = counts.GetValueOrDefault(k) + n;
        // Keyed by the hex SHA-1 of a layout's current root-signature block, each entry lists
        // distinct candidates. cand is "" to keep the record as is, "?" for unlearned, or else the
        // hex SHA-1 of the new bytes. kind is 0 when all places were learned, 1 when some were
        // guessed from common samplers, and 2 when some fell back to EngineDefault.
        var rows = new Dictionary<string, List<(string cand, byte[] rsBytes, int kind)>>();
        var unnamed = new HashSet<string>();
        var placeCounts = new List<(string rs, int places, int learned)>();
        // Ordering by Id keeps candidate lists, and so the emitted records, in a stable order.
        foreach (var l in layouts.Values.OrderBy(l => l.Id))
        {
            var (block, _) = CryRootSig.For(l.Id, layouts);
            if (block is null) continue;
            string rs = PsoDb.Hex(System.Security.Cryptography.SHA1.HashData(block));
            // A layout outside named marks its signature unnamed; the ExceptWith below clears that
            // mark again if a named layout shares the signature.
            if (named is not null && !named.Contains(l.Id)) { unnamed.Add(rs); continue; }
            var ps = CryAmdLearn.PlacesOf(l);
            placeCounts.Add((rs, ps.Length, ps.Count(table.ContainsKey)));
            // The default keeps the record's root signature unchanged, which also covers a layout
            // with no sampler places.
            var to = ("", Array.Empty<byte>(), 0);
            if (places || ps.All(table.ContainsKey))
            {
                if (ps.Length > 0)
                {
                    // One flag per unlearned place, true where Guess fell back to EngineDefault.
                    var guessed = ps.Where(p => !table.ContainsKey(p)).Select(p => best(p).Item2).ToList();
                    var rsBytes = CryRootSig.Static(l,
                        (reg, space, vis) => (table.TryGetValue(new CryAmdLearn.Place(l.Id, reg, space), out var s)
                            ? s : best(new CryAmdLearn.Place(l.Id, reg, space)).Item1).Desc(reg, space, vis),
                        out _);
                    // Example: with three places, two learned and one guessed from a common
                    // sampler gives kind 1; if that one had fallen back to EngineDefault, kind 2.
                    to = (PsoDb.Hex(System.Security.Cryptography.SHA1.HashData(rsBytes)), rsBytes,
                        guessed.Count == 0 ? 0
                            : guessed.Any(x => x) ? 2 : 1);
                }
            }
            else to = ("?", Array.Empty<byte>(), 0);
            if (!rows.TryGetValue(rs, out var have)) rows[rs] = have = [];
            int ex = have.FindIndex(x => x.cand == to.Item1);
            // Several layouts can share a root-signature block. Identical candidates collapse,
            // keeping the lowest kind, so a learned result outranks a guessed one.
            if (ex >= 0) { if (to.Item3 < have[ex].kind) have[ex] = to; }
            else have.Add(to);
        }
        // A signature counts as unnamed only when no named layout produced it.
        unnamed.ExceptWith(rows.Keys);
        // Places, and those the table carries, over the layouts whose
        // root signature a planned pipeline uses.
        var planned = body.Where(r => r.Tag is 'C' or 'G' or 'P' or 'S')
            .Select(RootSigOf).ToHashSet();
        // Summed per layout entry, so a signature shared by several layouts adds each layout's
        // places.
        counts["places"] = placeCounts.Where(x => planned.Contains(x.rs)).Sum(x => x.places);
        counts["placesLearned"] = placeCounts.Where(x => planned.Contains(x.rs)).Sum(x => x.learned);
        counts["placesGuessed"] = places ? counts["places"] - counts["placesLearned"] : 0;
        // Keys that 'P' records name as templates in their payload.
        var templates = body.Where(r => r.Tag == 'P').Select(r => PsoDb.ParseItem(r.Payload).Item1).ToHashSet();
        // Pipelines on unnamed signatures are dropped, except templates, which follow the 'P'
        // records that reference them.
        var dropped = body.Where(r => r.Tag is 'C' or 'G' or 'P' or 'S' && !templates.Contains(r.Key)
            && unnamed.Contains(RootSigOf(r))).Select(r => r.Key).ToHashSet();
        // Templates still referenced by a kept 'P' record; these pass through unchanged below.
        var templateRef = body.Where(r => r.Tag == 'P' && !dropped.Contains(r.Key))
            .Select(r => PsoDb.ParseItem(r.Payload).Item1).ToHashSet();
        var out2 = new List<PsoDb.Rec>();
        var extra = new List<PsoDb.Rec>();
        var extraKeys = new HashSet<string>();
        bool dirty = false;
        foreach (var r in body)
        {
            if (r.Tag is not ('C' or 'G' or 'P' or 'S') || templateRef.Contains(r.Key)) { out2.Add(r); continue; }
            string rs = RootSigOf(r);
            // Dropped pipelines, and unreferenced templates on unnamed signatures, are omitted,
            // which alone makes the body dirty.
            if (dropped.Contains(r.Key) || (templates.Contains(r.Key) && unnamed.Contains(rs)))
            { count("unnamed"); dirty = true; continue; }
            if (templates.Contains(r.Key)) { out2.Add(r); continue; }
            // No row means no layout produced this signature, so the record stays as planned.
            if (!rows.TryGetValue(rs, out var found)) { count("asPlanned"); out2.Add(r); continue; }
            // A '?' candidate is never emitted. If it is the only candidate, the record is left
            // out of the output entirely.
            if (found.Any(f => f.cand == "?")) { count("unlearned"); dirty = true; }
            var ok = found.Where(f => f.cand != "?").ToList();
            // Example: two distinct candidates for one signature emit two copies of the record and
            // count one extra compile.
            if (ok.Count > 1) { count("split"); count("extraCompiles", ok.Count - 1); }
            foreach (var f in ok)
            {
                var (cand, rsBytes, kind) = f;
                count(kind == 0 ? "learned" : "guessed"); if (kind == 2) count("guessedByDefault");
                // An empty candidate keeps the original record and does not by itself mark the
                // body dirty.
                if (cand == "") { out2.Add(r); continue; }
                dirty = true;
                // Each new signature gets one 'B' row, made of its 20 hash bytes followed by the
                // serialized root signature; extraKeys prevents repeats across records.
                if (extraKeys.Add(cand)) extra.Add(new PsoDb.Rec('B', Convert.FromHexString(cand).Concat(rsBytes).ToArray()));
                out2.Add(PsoDb.WithRootSignature(r, cand));
            }
        }
        // Unlearned and unnamed records are not included in this total.
        count("pipelines", counts.GetValueOrDefault("learned") + counts.GetValueOrDefault("guessed")
            + counts.GetValueOrDefault("asPlanned"));
        // 'B' rows go after all other records. A null body tells the caller nothing changed, while
        // counts are returned either way.
        return (dirty ? [..out2, ..extra] : null, counts);
    }

    /// Reads learned format rows ("format <index> candidate <base>") into
    /// serialized and compute substitutions ("ambiguous" indices go to
    /// compute), skipping vertex formats the states already describe.
    public static (Dictionary<ulong, PsoDb.LayoutElem[]> serialized, Dictionary<ulong, PsoDb.LayoutElem[]> compute) ReadFormats(
        IReadOnlyList<string> lines, string installDir)
    {
        var serialized = new Dictionary<ulong, PsoDb.LayoutElem[]>();
        var compute = new Dictionary<ulong, PsoDb.LayoutElem[]>();
        // A single 'tangents Float' line anywhere switches every substitution to float tangents.
        var tangents = lines.Any(l => l.Contains("tangents Float"))
            ? CryVertexLayouts.Tangents.Float : CryVertexLayouts.Tangents.Short;
        var (stateFormats, _, psos) = CryStates.Read(installDir);
        // Format indices in the lines refer to this sorted, distinct list of vertex formats that
        // the pipeline states use.
        var vertexFormats = psos.Where(r => r.VertexFormat.HasValue)
            .Select(r => r.VertexFormat!.Value).Distinct().Order().ToList();
        var bases = CryVertexLayouts.Bases.Select(b => b.Item2).ToList();
        var split = lines.Select(l => l.Split(' ')).ToList();
        // The qtangents and ambiguous flags are matched by the index text exactly as written in
        // the line.
        var qtangents = split.Where(x => x is ["format", _, "qtangents", "1"]).Select(x => x[1]).ToHashSet();
        var ambiguous = split.Where(x => x is ["format", _, "ambiguous", _]).Select(x => x[1]).ToHashSet();
        foreach (var x in split)
        {
            // Only candidate rows produce entries, and a later row for the same vertex format
            // overwrites an earlier one.
            if (x is not ["format", var index, "candidate", var candidate]) continue;
            if (!int.TryParse(index, out int i) || !int.TryParse(candidate, out int c)) continue;
            // Skipped cases: an index past the list, a vertex format the states already describe,
            // or a candidate at or beyond twice the base count.
            if (i >= vertexFormats.Count || stateFormats.ContainsKey(vertexFormats[i]) || c >= 2 * bases.Count) continue;
            // Candidates below the base count pick a base, and the next range picks its instanced
            // form. Example with 10 bases: candidate 3 gives bases[3], and candidate 12 gives
            // Instanced(bases[2]).
            var layout = c < bases.Count ? bases[c] : CryVertexLayouts.Instanced(bases[c - bases.Count]);
            (ambiguous.Contains(index) ? compute : serialized)[vertexFormats[i]] =
                CryVertexLayouts.Full(layout, tangents, qtangents.Contains(index));
        }
        return (serialized, compute);
    }

    /// Learned sampler rows per build stamp.
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<CryAmdLearn.Place, CrySampler>> Tables =
        new Dictionary<string, IReadOnlyDictionary<CryAmdLearn.Place, CrySampler>>
        {
            [HuntBuild] = new Dictionary<CryAmdLearn.Place, CrySampler>
            {
                [new(284976826842795856, 5, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(595867284570912774, 3, 0)] = new CrySampler(21, 1, 1, 1, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(3544768106082913862, 2, 0)] = new CrySampler(20, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(4155067390281740062, 3, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(4910769081546412269, 6, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(4970084085400559872, 5, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(6858438869439446311, 5, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(9059074348749920463, 1, 0)] = new CrySampler(20, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(12242030220715854218, 5, 0)] = new CrySampler(21, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(13549331702678753761, 1, 0)] = new CrySampler(20, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(15622582076649450141, 28, 0)] = new CrySampler(21, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(15688219013431041666, 9, 0)] = new CrySampler(20, 1, 1, 1, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(16373671626017204889, 6, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(17737922110690123128, 3, 0)] = new CrySampler(0, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(17917007908586893257, 28, 0)] = new CrySampler(21, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
                [new(18163101661780604026, 4, 0)] = new CrySampler(21, 3, 3, 3, 0f, 1, 1, 0, 0f, float.MaxValue),
            },
        };

    /// <summary>
    /// The fallback sampler Guess returns for any register and space that no table row carries.
    /// </summary>
    public static readonly CrySampler EngineDefault =
        CrySampler.Merged(CrySampler.Unmerged()[108]);

    /// The root signature a record uses: a 'P' record's from its payload,
    /// any other from the parsed record.
    internal static string RootSigOf(PsoDb.Rec r) => r.Tag == 'P' ? PsoDb.ParseItem(r.Payload).Item2 : PsoDb.Parse(r).Rs;
}
