using System.Security.Cryptography;
using System.Text;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.PsoDb;

namespace BelraRex.Core.App;

/// <summary>
/// What we recorded this session, in the form the planner's inputs are in.
/// </summary>
public static class WarmInputs
{
    /// Our own capture entries, collected once per pass instead of per source.
    public sealed record Recorded(List<(string Key, List<List<string>>)> Records,
        HashSet<string> Blobs)
    {
        public Dictionary<string, List<string>> Members { get; init; } = new();

        /// State objects left out because they carry a launch alias or depend
        /// on one that was left out.
        public int LaunchOnly { get; init; }

        /// Whether records are keyed per stage unit (NVIDIA) rather than per key.
        public bool PerStage { get; init; }

        /// Whether pipelines that need ray tracing were kept.
        public bool RayTracing { get; init; } = true;

        /// Reads the recordings into records, each with the blobs it references
        /// that were neither recorded nor found elsewhere.
        /// d3d11Only: leave out what the planner leaves out on D3D11.
        public static Recorded Read(IReadOnlyList<string> recordings,
            Func<string, bool> elsewhere, bool nvidia = false,
            IReadOnlySet<string>? leaveOut = null, bool rayTracing = true,
            bool d3d11Only = false)
        {
            var union = new HashSet<string>();
            var nv = new Dictionary<string, NvState>();
            var blobs = new HashSet<string>();
            if (nvidia)
            {
                // The first recording's own states take priority. Later files keep an 'N' row only
                // when its target is not one the first file already set.
                var own = recordings.Count > 0 && File.Exists(recordings[0])
                    ? Community.OwnNv(PsoDb.Read(recordings[0]))
                    : new HashSet<string>();
                // Later recordings drop the states the first one already set.
                var rows = recordings.Where(File.Exists)
                    .SelectMany((f, i) => PsoDb.Read(f).Where(r => i == 0
                        || Community.NvTarget(r) is not { } t || !own.Contains(t)))
                    .Where(r => r.Tag != 'B' && (r.Tag != 'N' || union.Add(r.Key)))
                    .ToList();
                // Option fixes are applied after the rows, so for a repeated target the last
                // parsed 36-byte 'N' payload wins in nv.
                foreach (var r in rows.Concat(RtCollections.OptionFixes(rows)))
                    if (r.Tag == 'N' && r.Payload.Length == 36)
                    { var n = NvState.Parse(r); nv[n.Target] = n; }
            }
            // Set from the keys to leave out, and Add below doubles as the once-per-key check. A
            // key already here, from leaveOut or an earlier recording, is skipped.
            var leaving = leaveOut is null ? new HashSet<string>() : new HashSet<string>(leaveOut);
            var lost = new HashSet<string>();
            var lacking = new Dictionary<string, List<string>>();
            // The same target captured under more than one key.
            var members = new Dictionary<string, List<string>>();
            var records = new List<(string, List<List<string>>)>();
            var at = new Dictionary<string, int>();
            // All recordings are read again in order. A 'B' row only registers a blob, so a blob
            // recorded after a record is missed by Missing here and counted later by Narrow.
            foreach (var r in recordings.Where(File.Exists).SelectMany(PsoDb.Read))
                if (r.Tag == 'B')
                {
                    if (r.Payload.Length >= 20)
                        blobs.Add(Hex(r.Payload.AsSpan(0, 20)));
                }
                else if (r.Tag == 'L' || r.Tag == 'N' || r.Tag == 'W')
                    continue;
                else if ((rayTracing || !Planner.LeftOutWithoutRt(r))
                    && (!d3d11Only || !Planner.LeftOutOnD3D11(r)) && leaving.Add(r.Key))
                {
                    // A state object with a launch alias, or one depending on a
                    // state object already left out, is left out too.
                    if (!nvidia && IsStateObject(r.Tag)
                        && (HasLaunchAlias(r) || Depends(r).Any(lost.Contains)))
                    { lost.Add(r.Key); continue; }
                    // On NVIDIA a pipeline is taken per stage unit.
                    if (nvidia && Stages(r) is { Count: > 0 } s)
                    {
                        // The missing blobs are worked out once per record, and every stage unit
                        // of that record shares the same list.
                        var gone = Missing(r, h => blobs.Contains(h) || elsewhere(h));
                        foreach (var (stage, sh, rs) in s)
                        {
                            var unit = Unit(stage, sh, rs, StateOf(nv, r));
                            // Several records can yield the same unit. Members keeps every record
                            // key that maps to it.
                            if (!members.TryAdd(unit, new() { r.Key })) members[unit].Add(r.Key);
                            Take(unit, gone);
                        }
                        continue;
                    }
                    var go = Missing(r, h => blobs.Contains(h) || elsewhere(h));
                    // A state object also lacks what its dependencies lack.
                    if (IsStateObject(r.Tag))
                    {
                        // Lacks are looked up only for dependencies read earlier in the pass. A
                        // dependency recorded later adds nothing here.
                        go = go.Union(Depends(r).SelectMany(d => lacking.GetValueOrDefault(d) ?? new())).ToList();
                        if (go.Count > 0) lacking[r.Key] = go;
                    }
                    // On NVIDIA a state object is identified by its identity plus its NV state, so
                    // equal objects under different keys merge. Everything else keeps its own key.
                    var identity = nvidia && IsStateObject(r.Tag)
                        ? Hex(SHA1.HashData(Encoding.UTF8.GetBytes("so" + StateObjectIdentity(r) + "|" + StateOf(nv, r))))
                        : r.Key;
                    if (identity != r.Key)
                        if (!members.TryAdd(identity, new() { r.Key })) members[identity].Add(r.Key);
                    Take(identity, go);
                }
            return new(records
                .Select(r => (r.Item1, Narrow(r.Item2)))
                .ToList(), blobs)
                { Members = members, LaunchOnly = lost.Count, PerStage = nvidia, RayTracing = rayTracing };

            // at maps a key to its index in records, so repeat captures append a lack-list to one
            // entry and keep first-seen order.
            void Take(string key, List<string> gone)
            {
                if (at.TryGetValue(key, out var i)) records[i].Item2.Add(gone);
                else { at[key] = records.Count; records.Add((key, new() { gone })); }
            }

            // Blobs recorded after a record still count for it; one capture
            // lacking nothing stands for all of them.
            List<List<string>> Narrow(List<List<string>> each)
            {
                // An empty list means one capture lacked nothing. It is kept as is, and the others
                // drop blobs recorded later in the pass. If any list ends up empty, the record
                // collapses to a single empty list.
                var narrowed = each.Select(m => m.Count == 0
                    ? m : m.Where(h => !blobs.Contains(h)).ToList()).ToList();
                return narrowed.Any(m => m.Count == 0) ? new() { new() } : narrowed;
            }
        }
    }

    /// <summary>
    /// A missing or bare state reads as "none", so units without NV state all hash the same way.
    /// </summary>
    static string StateOf(Dictionary<string, NvState> nv, Rec r) =>
        nv.TryGetValue(r.Key, out var s) && !s.Bare ? $"{s.Slot},{s.Space},{s.Options}" : "none";

    /// <summary>
    /// The unit hash must be built the same way in Read, Of and PlannedUnits, or recorded and
    /// planned units never match.
    /// </summary>
    static string Unit(int stage, string shader, string rs, string state) =>
        Hex(SHA1.HashData(Encoding.UTF8.GetBytes($"stage{stage}|{shader}|{rs}|{state}")));

    /// What a record stands for at each stage, and the RS beneath them. A
    /// record that cannot be parsed stands for no stage.
    static List<(int Stage, string Shader, string Rs)> Stages(Rec r)
    {
        if (r.Tag is not ('C' or 'G' or 'S')) return new();
        try
        {
            // A pipeline with stream output is not split into stage units.
            if (PsoDb.StreamOutputOf(r) is not null) return new();
            var p = PsoDb.Parse(r);
            // Each stage pairs with the root signature of the whole pipeline.
            return p.Stages.Select(s => (s.Key, s.Value, p.Rs)).ToList();
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException
            or KeyNotFoundException or IndexOutOfRangeException or OverflowException)
        { return new(); }
    }

    /// What a state library says it compiles off.
    static List<string> Depends(Rec r)
    { try { return PsoDb.ParseStateObject(r).Depends; } catch (InvalidDataException) { return new(); } }

    /// The references of a record that `has` does not know.
    static List<string> Missing(Rec r, Func<string, bool> has)
    {
        try { return Rehydrate.References([r]).Where(h => !has(h)).ToList(); }
        catch (Exception e) when (e is InvalidDataException or ArgumentException
            or KeyNotFoundException or IndexOutOfRangeException)
        { return new(); }
    }

    /// What this pass recorded together with what the plan holds, as keys: a
    /// key is suffixed '!' when blobs it references are missing, followed by
    /// '|' and its members, and by '~' and the planned keys that carry it.
    public static HashSet<string> Of(Recorded recorded, string planFile,
        IEnumerable<Rec> packEntries, Func<string, bool> elsewhere)
    {
        var blobs = new HashSet<string>(recorded.Blobs);
        var body = Planner.PlanBody(planFile);
        foreach (var r in body)
            if (r.Tag == 'B' && r.Payload.Length >= 20)
                blobs.Add(Hex(r.Payload.AsSpan(0, 20)));
        // Ray-tracing pipelines are dropped here under the same rule Read used, so both sides
        // agree.
        var planned = Planned(body, packEntries, recorded.RayTracing).ToList();
        // The planned keys each recorded stage unit belongs to.
        var picks = new Dictionary<string, List<string>>();
        if (recorded.PerStage && recorded.Members.Count > 0)
        {
            var nv = new Dictionary<string, NvState>();
            foreach (var r in body)
                if (r.Tag == 'N' && r.Payload.Length == 36)
                { var s = NvState.Parse(r); nv[s.Target] = s; }
            foreach (var (key, r) in planned)
                if (Stages(r) is { Count: > 0 } stages)
                {
                    var state = StateOf(nv, r);
                    foreach (var (stage, shader, rs) in stages)
                    {
                        var unit = Unit(stage, shader, rs, state);
                        // Only units that were actually recorded get picks. The rest of the plan
                        // is handled by the loop over planned keys below.
                        if (!recorded.Members.ContainsKey(unit)) continue;
                        if (!picks.TryGetValue(unit, out var list)) picks[unit] = list = new();
                        list.Add(key);
                    }
                }
        }
        var inputs = new HashSet<string>();
        var seen = new HashSet<string>();
        // seen takes both the record key and its members, so the planned pass below adds no
        // duplicate for any of them.
        foreach (var (key, lists) in recorded.Records)
        {
            seen.Add(key);
            var members = recorded.Members.GetValueOrDefault(key);
            if (members is not null) seen.UnionWith(members);
            // Unflagged when at least one capture has every blob, either in the pass or plan blobs
            // or elsewhere.
            inputs.Add((lists.Any(l => l.All(Has)) ? key : key + "!")
                + (members is not null ? "|" + string.Join('|', members) : "")
                + (picks.TryGetValue(key, out var by) ? "~" + string.Join('~', by) : ""));
        }
        foreach (var (key, r) in planned)
            if (seen.Add(key))
                inputs.Add(Missing(r, Has).Count == 0 ? key : key + "!");
        return inputs;

        bool Has(string h) => blobs.Contains(h) || elsewhere(h);
    }

    /// The pipeline states the planned collection is built out of, with the
    /// packaged entries after them.
    private static IEnumerable<(string Key, Rec R)> Planned(List<Rec> body,
        IEnumerable<Rec> packEntries, bool rayTracing = true)
        => Planner.PlanInputs(body)
            .Where(x => rayTracing || !Planner.LeftOutWithoutRt(x.R))
            // A middleware record stands for the record it wraps.
            .Select(x => x.R.Tag == 'M'
                ? (MiddlewarePacks.Unwrap(x.R).Item3.Key, MiddlewarePacks.Unwrap(x.R).Item3) : x)
            .Concat(packEntries.Select(r => (r.Key, r)));

    /// Each planned key with the stage units it carries.
    static IEnumerable<(string Key, List<string> Units)> PlannedUnits(
        string planFile, IEnumerable<Rec> packEntries)
    {
        var body = Planner.PlanBody(planFile);
        var nv = new Dictionary<string, NvState>();
        foreach (var r in body)
            if (r.Tag == 'N' && r.Payload.Length == 36)
            { var s = NvState.Parse(r); nv[s.Target] = s; }
        foreach (var (key, r) in Planned(body, packEntries))
            if (Stages(r) is { Count: > 0 } s)
                yield return (key, s.Select(x => Unit(x.Stage, x.Shader, x.Rs, StateOf(nv, r))).ToList());
    }

    /// The stage units of the planned keys among `inputs` that did not crash.
    public static IEnumerable<string> PlannedStages(string planFile,
        IReadOnlySet<string> inputs, Func<string, bool> crashed)
        => PlannedUnits(planFile, Array.Empty<Rec>())
            .Where(p => inputs.Contains(p.Key) && !crashed(p.Key))
            .SelectMany(p => p.Units).Distinct();

    /// The planned keys among `keys` whose stage units are all in `baseline`.
    public static HashSet<string> StagesTaken(string planFile,
            IEnumerable<Rec> packEntries, IReadOnlySet<string> keys,
            IReadOnlySet<string> baseline)
        => PlannedUnits(planFile, packEntries)
            .Where(p => keys.Contains(p.Key) && p.Units.All(baseline.Contains))
            .Select(p => p.Key)
            .ToHashSet();

    public static HashSet<string> Of(IReadOnlyList<string> recordings, string planFile,
        IEnumerable<Rec> packEntries, Func<string, bool> elsewhere)
        => Of(Recorded.Read(recordings, elsewhere), planFile, packEntries, elsewhere);

    /// The planner identifies a record by the first 40 hex of its token, and may
    /// append '!' when blobs the record references are missing.
    public static string Key(string input) => input[..40];

    /// Whether an input carries the '!' flag.
    public static bool Lacks(string input) => input.Length > 40 && input[40] == '!';

    /// The record keys an input stands for: its members after '|', or the key
    /// itself when it has none.
    public static IEnumerable<string> Records(string input) => input.Contains('|')
        ? input.Split('~', StringSplitOptions.None)[0]
            .Split('|', StringSplitOptions.None).Skip(1)
        : new[] { Key(input) };

    /// The planned keys after '~' that carry this input.
    public static IEnumerable<string> CompiledBy(string input) =>
        input.Split('~', StringSplitOptions.None).Skip(1);

    /// Whether `baseline` already covers an input: by its key, by one of its
    /// members, or by a planned key that carries it and did not crash.
    public static bool Taken(IReadOnlySet<string> baseline, string input,
            Func<string, bool>? crashed = null)
    {
        var missing = Lacks(input);
        // A flagged input also counts as taken when the baseline holds the flagged token of a key,
        // so captures that lacked blobs match the same state recorded with them missing.
        bool Covers(string key) => baseline.Contains(key)
            || (missing && baseline.Contains(Token(key + "!")));
        if (Covers(Key(input))) return true;
        // A planned key that carries the input covers it only if it is in the baseline and the
        // crashed check does not say it crashed. A null check never rules one out.
        return input.Contains('|') && Records(input).Any(Covers)
            || CompiledBy(input).Any(k => baseline.Contains(k) && crashed?.Invoke(k) != true);
    }

    /// Each record to try next, once, in input order: nothing flagged,
    /// crashed or already taken.
    public static List<string> Fresh(IEnumerable<string> inputs,
            IReadOnlySet<string>? baseline, Func<string, bool> crashed)
        => inputs.Where(i => !Lacks(i) && !crashed(Key(i))
                && !Records(i).Any(crashed)
                && (baseline is null || !Taken(baseline, i, crashed)))
            .Select(i => Records(i).First())
            .Distinct().ToList();

    /// The name a '!'-flagged key goes by: the hash of its bytes with the
    /// flag appended. Anything else is its bare key.
    public static string Token(string input)
    {
        // A 40-char input is returned bare. Only a '!' right after the 40 hex key is hashed: the
        // 20 key bytes plus the byte '!' go through SHA1, giving a new 40-hex lowercase name.
        if (input.Length != 40 && input[40] == '!')
        {
            var dxil = Convert.FromHexString(input[..40]);
            return Convert.ToHexStringLower(SHA1.HashData([.. dxil, (byte)'!']));
        }
        return input[..40];
    }
}
