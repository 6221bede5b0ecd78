using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BelraRex.Core.Planning;
using Encoding = System.Text.Encoding;

namespace BelraRex.Core.CryEngine;

/// CryEngine PSO sampler-static placement. For every pipeline whose root signature was rebuilt, a throwaway
/// pass builds the pipeline with numbered slots for its static samplers and reads back which slots the
/// resulting caches show. The pipelines' root signatures are then rewritten to those slots, or, where nothing
/// was read back, to the slots the game's own pipelines use most often for the same register.
public sealed class CryStaticsPass
{
	public required string D3DSCacheRoot { get; init; }
	/// NVIDIA's shader cache folder (*.nvph files).
	public required string NvCache { get; init; }
	/// Where the throwaway pass-1 program and its output go. Deleted afterwards.
	public required string Dir { get; init; }
	/// (plan file, output folder). Builds the throwaway program.
	public required Action<string, string> Materialize { get; init; }
	/// Runs the throwaway program under this name on a batch folder, producing whatever caches it builds.
	public required Func<string, string, Task> Warm { get; init; }
	/// Sampler ranges a compiled shader declares, as (space, lowest register, highest register).
	public Func<byte[], IEnumerable<(uint Space, uint Lo, uint Hi)>> Samplers { get; init; } =
		b => CryShader.Of(b)?.Bindings.Where(x => x.ResType == 1u).Select(x => (x.Space, x.Lo, x.Hi)) ?? [];
	/// Batches processed concurrently, each in its own process.
	public int Lanes { get; init; } = 1;
	/// Pipelines per process.
	public int BatchSize { get; init; } = 1000;

	public IProgress<string>? Log { get; init; }
	public Action<string, string>? Trace { get; init; }
	public TimeSpan Pass1Time { get; private set; }
	public Dictionary<string, int> Counts { get; } = new();
	/// Bytes the pass wrote under the runtime's cache directories and then removed.
	public long ThrowawayBytes { get; private set; }

	/// Returns null when nothing was rewritten; otherwise the records with the rewritten root signatures
	/// and the holds for the highest slot used.
	public (List<PsoDb.Rec> Records, List<byte[]> Holds)? Run(
		Plan plan, List<PsoDb.Rec> body, IReadOnlyDictionary<ulong, CryLayout> layouts,
		IReadOnlyDictionary<string, List<CryStatics.StageRead>>? game, CancellationToken ct)
	{
		// Root signatures shared by layouts with different sampler tables are ambiguous and left alone.
		var shared = new Dictionary<string, CryLayout>();
		var dup = new HashSet<string>();
		foreach (var l in layouts.Values.OrderBy(l => l.Id))
		{
			var rs = CryRootSig.For(l.Id, layouts, banner: false).Bytes;
			if (rs == null)
				continue;
			// Layouts are visited in Id order, so the first layout for a root-signature hash is
			// the one kept. A later layout with the same hash but different SamplerTables marks
			// that hash ambiguous, and it is dropped below.
			if (!shared.TryAdd(PsoDb.Hex(SHA1.HashData(rs)), l) && shared[PsoDb.Hex(SHA1.HashData(rs))].SamplerTables != l.SamplerTables)
				dup.Add(PsoDb.Hex(SHA1.HashData(rs)));
		}
		foreach (var r in dup)
			shared.Remove(r);
		// Keys that some 'P' record names as its template. A pipeline others are rehydrated from
		// is not rewritten (counted as fallback.template), so its dependants keep the state they
		// were built against.
		var templateKeys = body.Where(r => r.Tag == 'P').Select(r => PsoDb.ParseItem(r.Payload).Item1).ToHashSet();

		var cands = new List<(int At, CryLayout Layout, (uint R, uint S)[] Places)>();
		foreach (var (pos, rec) in body.Index())
		{
			if (rec.Tag is not ('C' or 'G' or 'P' or 'S'))
				continue;
			var stateRs = rec.Tag == 'P' ? PsoDb.ParseItem(rec.Payload).Item2 : PsoDb.Parse(rec).Rs;
			if (!shared.TryGetValue(stateRs, out var l))
				continue;
			var places = CryRootSig.StaticPlaces(l);
			if (places is not { Length: > 0 })
				continue;
			if (templateKeys.Contains(rec.Key))
				CryStatics.Count(Counts, "fallback.template", 1);
			else if (places.Length > 1000)
				CryStatics.Count(Counts, "fallback.tooMany", 1);
			else
				cands.Add((pos, l, places));
		}
		Counts["pipelines"] = cands.Count;
		if (cands.Count == 0)
			return null;
		if (game == null)
		{
			CryStatics.Count(Counts, "fallback.noCache", cands.Count);
			return null;
		}

		var sw = System.Diagnostics.Stopwatch.StartNew();
		// Folders and files present before the pass are never attributed to it.
		_folders = Directory.Exists(D3DSCacheRoot) ? [.. Directory.EnumerateDirectories(D3DSCacheRoot)] : [];
		_nvph = Directory.Exists(NvCache) ? [.. Directory.EnumerateFiles(NvCache, "*.nvph")] : [];

		Directory.CreateDirectory(Dir);
		// One outcome per pipeline: null = read back, anything else why it was not.
		var outcome = new string?[cands.Count];
		// Statics each pipeline's own build read back.
		var ownStatics = new List<CryStatics.StageRead>?[cands.Count];
		// For each candidate: its batch and its index within that batch.
		var at = new (int Batch, int Index)[cands.Count];

		// Null outcome means the build was read back; Slots then either maps it ("mapped") or
		// returns the reason it could not.
		string Outcome(int j) => outcome[j] ?? CryStatics.Slots(cands[j].Places, ownStatics[j]).Item2 ?? "mapped";

		string Probe(CryStatics.StageRead r)
		{
			var (shape, common) = game[r.StageId]
				.Select(g => (g.Shape, g.Shape.AsSpan().CommonPrefixLength(r.Shape)))
				.MaxBy(x => x.Item2);
			// No game pipeline for this stage to compare against, so the trace gets no probe
			// suffix.
			if (shape == null)
				return "";
			return $" ours={r.Shape.Length} game={shape.Length} at={common} ours@={HexAt(r.Shape, common)} game@={HexAt(shape, common)}";
		}

		try
		{
			var templates = body.Where(r => r.Tag is 'C' or 'G' or 'S').ToDictionary(r => r.Key);
			// Blob records go first so later pipelines can resolve the blobs they reference.
			var pass1 = new List<PsoDb.Rec>(body.Where(r => r.Tag == 'B'));
			foreach (var c in cands)
			{
				if (body[c.At].Tag == 'P' && templates.TryGetValue(PsoDb.ParseItem(body[c.At].Payload).Item1, out var t))
					pass1.Add(t);
				pass1.Add(body[c.At]);
			}
			var work = Path.Combine(Dir, "work");
			var planPath = Path.Combine(Dir, "plan.bin");
			PlanFile.Write(plan with { FilePath = planPath },
				pass1.DistinctBy(r => r.Tag == 'B' ? PsoDb.Hex(r.Payload.AsSpan(0, 20)) : r.Key));
			Materialize(planPath, work);
			var gen = PsoDb.Read(Path.Combine(work, "belrarex_gen.db")).ToList();
			var blobs = gen.Where(r => r.Tag == 'B').GroupBy(r => PsoDb.Hex(r.Payload.AsSpan(0, 20)))
				.ToDictionary(g => g.Key, g => g.First());
			var genTemplates = gen.Where(r => r.Tag is 'C' or 'G' or 'S').GroupBy(r => r.Key)
				.ToDictionary(g => g.Key, g => g.First());
			var built = gen.Where(r => r.Tag is 'C' or 'G' or 'P' or 'S').GroupBy(r => r.Key)
				.ToDictionary(g => g.Key, g => g.First());

			// Per shader blob: the sampler ranges of its compiled shader.
			var uses = new Dictionary<string, (uint Space, uint Lo, uint Hi)[]>();
			(uint Space, uint Lo, uint Hi)[] Used(string sha) => uses.TryGetValue(sha, out var r) ? r :
				uses[sha] = blobs.TryGetValue(sha, out var b) ? [.. Samplers(b.Payload[20..])] : [];

			var batchList = new List<List<(int Start, (uint R, uint S)[] Places)>> { new() };
			var inBatch = new List<List<PsoDb.Rec>> { new() };
			int fill = 0;
			foreach (var (i, c) in cands.Index())
			{
				if (!built.TryGetValue(body[c.At].Key, out var rec))
					outcome[i] = "unbuilt";
				else if (!(rec.Tag == 'P' ? PsoDb.ParseItem(rec.Payload).Item3 : PsoDb.Parse(rec).Stages).Values
					.SelectMany(Used)
					.Any(u => c.Places.Any(p => p.S == u.Space && p.R >= u.Lo && p.R <= u.Hi)))
					outcome[i] = "noSamplerUse";
				else
				{
					// A new batch starts when its numbered slots would pass 1000 or it already
					// holds BatchSize pipelines. Slots restart at 0 per batch. Example: places of
					// 3 then 2 give slots 0–2 and 3–4 within one batch.
					if (fill + c.Places.Length > 1000 || batchList[^1].Count >= BatchSize)
					{
						batchList.Add(new());
						inBatch.Add(new());
						fill = 0;
					}
					int start = fill;
					// (batch, index in batch) is the key Attribute reports results under, used to
					// map them back to candidates.
					at[i] = (batchList.Count - 1, batchList[^1].Count);
					// Numbered slots: each place gets its own, so what comes back names the place.
					var root = CryRootSig.Static(c.Layout, (reg, space) => start + Array.IndexOf(c.Places, (reg, space)), out _);
					var sha = PsoDb.Hex(SHA1.HashData(root));
					// The numbered root signature becomes a new blob keyed by its own hash, and
					// the pipeline is pointed at it.
					blobs[sha] = new PsoDb.Rec('B', [.. Convert.FromHexString(sha), .. root]);
					batchList[^1].Add((start, c.Places));
					inBatch[^1].Add(PsoDb.WithRootSignature(rec, sha));
					fill += c.Places.Length;
				}
			}
			Counts["pass1.pipelines"] = inBatch.Sum(b => b.Count);
			Counts["pass1.processes"] = inBatch.Count(b => b.Count > 0);

			var rowsOf = new List<(string Stage, int Batch, int K, string Why)>();
			var results = new (Dictionary<int, List<CryStatics.StageRead>> Own, Dictionary<int, string> Why)?[batchList.Count];
			// Lane n handles batches n, n+Lanes, n+2·Lanes, and so on, so each batch runs in
			// exactly one lane. Lanes below 1 count as 1.
			var lanes = Enumerable.Range(0, Math.Max(1, Lanes)).Select(lane =>
				Task.Run(async () =>
				{
					for (int b = lane; b < batchList.Count; b += Math.Max(1, Lanes))
					{
						ct.ThrowIfCancellationRequested();
						if (inBatch[b].Count == 0)
							continue;
						var dir = Path.Combine(Dir, $"b{b}");
						WriteBatch(dir, inBatch[b], blobs, genTemplates, batchList[b].Sum(x => x.Places.Length));
						var names = await Compile(dir, ct);
						int batch = b;
						// The lock on results also serializes the callback's writes to rowsOf and
						// Counts, which lanes share.
						lock (results) results[b] = names != null
							? CryStatics.Attribute(batchList[b], names, game, Counts, (row, k, why) => rowsOf.Add((row.StageId, batch, k,
								Trace != null && why == "layout" ? why + Probe(row) : why)))
							: null;
					}
				}, ct)).ToArray();
			// Every lane is waited for, even on cancellation, so nothing still runs when the
			// cleanup below starts.
			try { Task.WaitAll(lanes); }
			catch (AggregateException) when (ct.IsCancellationRequested) { ct.ThrowIfCancellationRequested(); }

			foreach (var (i, _) in cands.Index())
			{
				if (outcome[i] != null)
					continue;
				var (batch, k) = at[i];
				// A null result means the batch read back no caches at all.
				if (results[batch] is not { } res)
				{
					outcome[i] = "noRun";
					continue;
				}
				if (res.Why.TryGetValue(k, out var why))
					outcome[i] = why;
				else if (res.Own.TryGetValue(k, out var statics))
					ownStatics[i] = statics;
				else
					outcome[i] = "noRecord";
			}

			// A layout mismatch whose shaders were all accepted elsewhere belongs to another pipeline.
			var accepted = rowsOf.Where(r => r.Why == "accepted").Select(r => r.Stage).ToHashSet();
			// Layout rows grouped by the (batch, index) key of the pipeline they belong to.
			var layoutRows = rowsOf.Where(r => r.Why.StartsWith("layout", StringComparison.Ordinal))
				.GroupBy(r => (r.Batch, r.K))
				.ToDictionary(g => g.Key, g => g.Select(r => r.Stage).ToList());
			foreach (var (i, _) in cands.Index())
				if (outcome[i] == "layout" && layoutRows.TryGetValue(at[i], out var stages) && stages.All(accepted.Contains))
					outcome[i] = "otherPipeline";

			if (Trace != null)
			{
				var byAt = cands.Index().Where(x => outcome[x.Index] is not ("unbuilt" or "noSamplerUse"))
					.ToDictionary(x => at[x.Index], x => x.Index);
				foreach (var (stage, batch, k, why) in rowsOf)
					Trace(stage, (why != "accepted" ? why : byAt.TryGetValue((batch, k), out var c) ? Outcome(c) : "?")
						+ (byAt.TryGetValue((batch, k), out var d) ? $" layout={cands[d].Layout.Id:x16} flags={cands[d].Layout.Flags}" : ""));
			}
		}
		finally
		{
			// Runs on failure and cancellation as well, so throwaway caches and the work folder
			// are always cleaned up.
			Pass1Time = sw.Elapsed;
			Counts["leftover"] = Sweep();
			try { Directory.Delete(Dir, recursive: true); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}

		// Per (layout, register, space): how often each slot was read back.
		var seen = new Dictionary<(ulong Id, uint R, uint S), Dictionary<int, int>>();
		foreach (var (i, (_, l, places)) in cands.Index())
			foreach (var (slot, reg) in (ownStatics[i] ?? []).SelectMany(r => r.Statics).Distinct())
				foreach (var p in places.Where(p => p.R == reg))
				{
					if (!seen.TryGetValue((l.Id, p.R, p.S), out var row))
						row = seen[(l.Id, p.R, p.S)] = new();
					row[(int)slot] = row.GetValueOrDefault((int)slot) + 1;
				}
		// Highest slot read back anywhere, or -1 if none.
		int top = seen.Values.SelectMany(m => m.Keys).DefaultIfEmpty(-1).Max();
		// Per register: the slot the game's own pipelines use most often, the lowest on a tie.
		var common = game.Values.SelectMany(l => l).SelectMany(r => r.Statics).GroupBy(x => x.Item2)
			.ToDictionary(g => g.Key, g => g.GroupBy(x => (int)x.Item1).MaxBy(x => (x.Count(), -x.Key))!.Key);
		// top also covers the game's slots, so fresh slots handed out by next++ collide with
		// neither.
		top = Math.Max(top, game.Values.SelectMany(l => l).SelectMany(r => r.Statics).Select(x => (int)x.Item1).DefaultIfEmpty(-1).Max());

		var records = new List<PsoDb.Rec>(body);
		var added = new HashSet<string>();
		int maxN = -1;
		foreach (var (i, (pos, l, places)) in cands.Index())
		{
			var why = Outcome(i);
			CryStatics.Count(Counts, why == "mapped" ? "mapped" : "fallback." + why, 1);
			// These outcomes leave the original record untouched.
			if (why is "layout" or "places" or "unbuilt" or "noRun")
				continue;
			Dictionary<uint, int> slots;
			if (why == "mapped")
				slots = CryStatics.Slots(places, ownStatics[i]).Item1;
			else
			{
				// Fallback slots are looked up by register alone, so a register appearing in two
				// spaces cannot be assigned.
				if (places.Select(p => p.R).Distinct().Count() != places.Length)
					continue;
				// Registers whose own read-back agreed on exactly one slot. Conflicting reads are
				// ignored.
				var voted = (ownStatics[i] ?? []).SelectMany(r => r.Statics).GroupBy(x => x.Item2)
					.Where(g => g.Select(x => x.Item1).Distinct().Count() == 1)
					.ToDictionary(g => g.Key, g => (int)g.First().Item1);
				slots = new();
				int next = top + 1;
				foreach (var p in places)
					slots[p.R] = voted.TryGetValue(p.R, out var v) ? v
						: seen.TryGetValue((l.Id, p.R, p.S), out var row) ? row.MaxBy(x => (x.Value, -x.Key)).Key
						: common.TryGetValue(p.R, out var c) ? c : next++;
				// Slots from 1000 up are beyond what the holds are built for here, so the record
				// is left as is.
				if (slots.Values.Any(v => v >= 1000))
					continue;
				CryStatics.Count(Counts, "defaultSlots", 1);
			}
			byte[] root = CryRootSig.Static(l, (reg, _) => slots[reg], out _);
			var sha = PsoDb.Hex(SHA1.HashData(root));
			// Pipelines sharing a layout and slots produce the same blob; it is added once.
			if (added.Add(sha))
				records.Add(new PsoDb.Rec('B', [.. Convert.FromHexString(sha), .. root]));
			records[pos] = PsoDb.WithRootSignature(body[pos], sha);
			maxN = Math.Max(maxN, slots.Values.Max());
		}

		// Holds cover slots 0..maxN. Example: maxN 7 gives 8 holds. maxN stays -1 only if nothing
		// was rewritten.
		return maxN >= 0 ? (records, CryStatics.Holds(maxN + 1)) : null;
	}

	/// Database with only the batch's pipelines, the templates their states rehydrate from and the blobs they reference.
	static void WriteBatch(string dir, List<PsoDb.Rec> items, IReadOnlyDictionary<string, PsoDb.Rec> blobs,
		IReadOnlyDictionary<string, PsoDb.Rec> templates, int slots)
	{
		Directory.CreateDirectory(dir);
		File.WriteAllBytes(Path.Combine(dir, "belrarex.db"), []);
		// Templates of this batch's 'P' items, each written once, so their states can rehydrate.
		var tmpl = items.Where(r => r.Tag == 'P').Select(r => PsoDb.ParseItem(r.Payload).Item1).Distinct()
			.Where(templates.ContainsKey).Select(t => templates[t]).ToList();
		var refs = Rehydrate.References(tmpl.Concat(items));
		using (var db = new BufferedStream(File.Create(Path.Combine(dir, "belrarex_gen.db")), 1 << 20))
		{
			// Blobs first, then templates and pipelines.
			foreach (var key in refs.Where(blobs.ContainsKey))
				PsoDb.Write(db, 'B', blobs[key].Payload);
			foreach (var r in tmpl.Concat(items))
				PsoDb.Write(db, r.Tag, r.Payload);
		}
		// One hold per numbered slot in the batch.
		File.WriteAllBytes(Path.Combine(dir, "belrarex_hold.bin"), CryStatics.HoldBytes(CryStatics.Holds(slots)));
	}

	async Task<List<CryStatics.StageRead>?> Compile(string dir, CancellationToken ct)
	{
		// "scsk" plus 16 hex digits makes 20 characters. The unique name is how this process's
		// caches are told apart; it is recorded so Sweep can find leftovers.
		var name = $"scsk{Guid.NewGuid():N}"[..20] + ".exe";
		lock (_names) _names.Add(name);
		try
		{
			await Warm(name, dir);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			Log?.Report("pass 1 process failed: " + e.Message);
		}
		// Cancellation is honoured even when Warm swallowed it or finished anyway.
		ct.ThrowIfCancellationRequested();
		List<CryStatics.StageRead>? readBack = null;
		// Only caches built for this very program name count.
		foreach (var folder in Made(name))
			foreach (var db in Directory.EnumerateFiles(folder, "*.dxcache"))
				if (CryStatics.ReadDb(db) is { } r)
					(readBack ??= []).AddRange(r);
		// Delete as soon as the caches have been read.
		lock (_names) ThrowawayBytes += Delete(name);
		return readBack;
	}

	/// Cache folders built for this program name only.
	List<string> Made(string name)
	{
		var made = new List<string>();
		if (!Directory.Exists(D3DSCacheRoot))
			return made;
		foreach (var dir in Directory.EnumerateDirectories(D3DSCacheRoot).Where(d => !_folders.Contains(d)))
			try
			{
				// A folder counts only when every executable it records has this exact name,
				// case-insensitively.
				if (BelraRex.Core.App.D3DSCache.ExePaths(dir) is { Count: > 0 } exes && exes.All(x => string.Equals(Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase)))
					made.Add(dir);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		return made;
	}

	/// NVIDIA cache files written for this program name: the name sits NUL-terminated at offset 17.
	List<string> NvphOf(string name)
	{
		var made = new List<string>();
		if (!Directory.Exists(NvCache))
			return made;
		// The header plus the longest accepted name plus its NUL is 17 + 80 + 1 = 98 bytes, while
		// the buffer holds 81. Names whose NUL falls outside the buffer are never matched.
		Span<byte> head = stackalloc byte[81]; // 17 header + a name of up to 63 characters + its NUL
		foreach (var file in Directory.EnumerateFiles(NvCache, "*.nvph").Where(f => !_nvph.Contains(f)))
			try
			{
				using var fs = File.OpenRead(file);
				int n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
				// Files no longer than the header carry no name.
				if (n <= 17)
					continue;
				var nameBytes = head[17..n];
				int end = nameBytes.IndexOf((byte)0);
				if (end > 0 && string.Equals(Encoding.Latin1.GetString(nameBytes[..end]), name, StringComparison.OrdinalIgnoreCase))
					made.Add(file);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		return made;
	}

	long Delete(string name)
	{
		long written = 0;
		foreach (var d in Made(name))
			try
			{
				// Sizes are summed before deletion; a folder that fails to delete may still have
				// been counted.
				written += new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
				Directory.Delete(d, recursive: true);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Log?.Report("pass 1: " + d + " can't be deleted yet: " + e.Message);
			}
		foreach (var f in NvphOf(name))
			try
			{
				written += new FileInfo(f).Length;
				File.Delete(f);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Log?.Report("pass 1: " + f + " can't be deleted yet: " + e.Message);
			}
		return written;
	}

	/// Deletes whatever any pass-1 process left behind; returns how many folders and files were found.
	int Sweep()
	{
		int left = 0;
		foreach (var n in _names)
		{
			// Counted before deleting, so this is what remained after each process's own Delete.
			left += Made(n).Count + NvphOf(n).Count;
			ThrowawayBytes += Delete(n);
		}
		return left;
	}

	readonly List<string> _names = new();
	HashSet<string> _folders = new(), _nvph = new();

	/// Up to 32 bytes as lower-case hex, starting 8 bytes before the given offset.
	internal static string HexAt(byte[] b, int at) =>
		Convert.ToHexStringLower(b.AsSpan(Math.Max(0, at - 8))[..Math.Min(32, b.Length - Math.Max(0, at - 8))]);
}
