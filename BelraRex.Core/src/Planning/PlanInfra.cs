namespace BelraRex.Core.Planning;

using System.IO.Compression;

/// <summary>
/// A budget on a planning run - how much memory it may hold and how long
/// it may take - and a way to watch it without slowing it down. Checking
/// the clock or the heap size means asking the operating system, so a run
/// doing that on every one of a million steps spends all its time asking.
/// Every 256th step asks instead, which keeps the cost of watching small.
/// <para>Memory is in bytes and time is a <see cref="TimeSpan"/>.</para>
/// <para>On .NET the heap shrinking only shows after a collection, which
/// is not cheap either. So a collection only runs when the heap is over the
/// budget, and after one the next waits five seconds unless the heap is
/// more than a quarter over the budget.</para></summary>
public sealed class PlanBudget
{
	/// <summary>May this plan run in the background? <see cref="DefaultMemory"/>
	/// then takes the background budget, so it fits alongside a running game.
	/// Inherits into the worker tasks, since each task runs on a copy of the
	/// context it starts from.</summary>
	public static readonly AsyncLocal<bool> Background = new();

	/// <summary>How much memory a background plan may hold: a quarter of the
	/// RAM, at most 8 GB, so a background pass fits alongside a running game
	/// instead of squeezing it. Used while <see cref="Background"/> is set.</summary>
	public static long BackgroundMemory(long ram) => Math.Min(ram / 4, 8L << 30);

	/// <summary>What the planners may hold: <see cref="BackgroundMemory"/> on a
	/// background pass, else half the RAM clamped to 4-32 GB, or
	/// <see cref="UserMemory"/> if that is larger.</summary>
	public static long DefaultMemory(long ram) => Background.Value
		? BackgroundMemory(ram) : Math.Max(Math.Clamp(ram / 2, 4L << 30, 32L << 30), UserMemory);
	/// <summary>How much memory a user-started plan may hold: what they asked
	/// for; 0 = the default, half the RAM clamped to 4-32 GB.</summary>
	public static long UserMemory { get; set; }

	private readonly long memoryBytes;
	private readonly TimeSpan time;
	private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
	private long ticks;
	private long collectAfterMs;

	public PlanBudget(long memoryBytes, TimeSpan time)
	{
		this.memoryBytes = memoryBytes;
		this.time = time;
		// Defaults for What and Why; an object initializer runs after this constructor, so init
		// values replace them.
		What = "the plan";
		Why = "this game's shaders combine into more pipelines than a compile can hold";
	}

	/// <summary>What the work being watched is, for the message when it
	/// outgrows its budget - "the plan" unless set at initialization.</summary>
	internal string What { get; init; }

	/// <summary>Why the work being watched is this large, for the same message:
	/// the plan's is that the game's shaders combine into too many
	/// pipelines.</summary>
	internal string Why { get; init; }

	/// <summary>What the caller is working on right now, read once when a
	/// message is being written - not every tick, since that would allocate
	/// what the budget exists to save.</summary>
	internal Func<string?>? Progress { get; set; }

	/// <summary>Cancellation the watchdog checks alongside its budgets:
	/// <see cref="Check"/> runs every 256th tick, often enough to stop within
	/// seconds without asking on every step.</summary>
	public CancellationToken Stop { get; init; }

	/// <summary>The managed-heap high-water mark over the run, which is not
	/// the process's.</summary>
	public long Peak { get; private set; }

	public void Tick()
	{
		// The first check happens on the 256th tick, so a run shorter than that is never checked
		// unless Check is called directly.
		if (++ticks % 256 == 0) Check();
	}

	/// <summary>Asks the clock and the heap, without waiting for <see cref="Tick"/>
	/// to count 256.</summary>
	public void Check()
	{
		// Cancellation is checked first, so a stopped run throws even when both budgets still
		// hold.
		Stop.ThrowIfCancellationRequested();
		if (clock.Elapsed > time)
			throw new PlanTooBigException($"{What} took over {time.TotalMinutes:N0} minutes{At()}");

		var used = GC.GetTotalMemory(false);
		// Peak is taken before any collection, so it counts garbage that had not yet been
		// collected.
		Peak = Math.Max(Peak, used);

		// Returns while under budget, or while inside the five-second wait and at most a quarter
		// over. With an 8 GB budget, 9.5 GB inside the wait returns, but 10.5 GB collects at once.
		if (used <= memoryBytes || (clock.ElapsedMilliseconds < collectAfterMs && used - memoryBytes <= memoryBytes / 4))
			return;

		// Only when the heap is over the budget - the managed heap shrinking
		// only shows after a collection, so a check that never collected
		// would watch it grow. The wait after one keeps collections rare
		// unless the heap is more than a quarter over the budget.
		GC.Collect();
		// Opens the five-second wait, counted on the run's own clock.
		collectAfterMs = clock.ElapsedMilliseconds + 5000;
		// Measured again after the collection, so only memory still reachable can throw.
		used = GC.GetTotalMemory(false);
		if (used > memoryBytes)
			throw new PlanTooBigException($"{What} outgrew its memory limit of {Gb(memoryBytes)} on this PC{At()}");
	}

	public override string ToString() => $"plan: built in {clock.Elapsed.TotalSeconds:F1}s, managed memory up to {Gb(Peak)} of its {Gb(memoryBytes)} limit";

	/// <summary>
	/// 1073741824 is 2^30, so 8L &lt;&lt; 30 prints as "8.0 GB".
	/// </summary>
	private static string Gb(long bytes) => $"{bytes / 1073741824.0:N1} GB";
	/// <summary>
	/// Progress is called only here, when a message is built, and its text is left out when it
	/// returns null.
	/// </summary>
	private string At() => (Progress?.Invoke() is { } where ? " at " + where : "") + ": " + Why;
	/// <summary>How long a run of records may take before the watchdog gives up.</summary>
	public static readonly TimeSpan DefaultTime = TimeSpan.FromMinutes(30);
}

/// <summary>Thrown when a run outgrows its memory or time budget, or when
/// it is cancelled through the budget's token.</summary>
public sealed class PlanTooBigException(string message) : Exception(message);

/// <summary>A plan on disk: a JSON header followed by a Brotli-compressed
/// body of records, written to a temporary file and moved into place.</summary>
public static class PlanFile
{
	private const int Version = 1;

	/// <summary>The magic, then the version and length ints, then the JSON
	/// header - written and read in the same order.</summary>
	internal static void WriteHeader<T>(Stream f, ReadOnlySpan<byte> magic, int version, T header)
	{
		// Serialized before anything is written, so a header that fails to serialize leaves
		// nothing but the magic unwritten.
		var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(header);
		f.Write(magic);
		f.Write(BitConverter.GetBytes(version));
		f.Write(BitConverter.GetBytes(json.Length));
		f.Write(json);
	}

	internal static T ReadHeader<T>(Stream f, ReadOnlySpan<byte> magic, int version, string mismatch)
	{
		var meta = new byte[16];
		f.ReadExactly(meta);
		// The 16 bytes are the 8-byte magic, the version int at offset 8 and the JSON length at
		// offset 12, matching WriteHeader. BitConverter uses the machine's byte order on both
		// sides.
		if (!meta.AsSpan(0, 8).SequenceEqual(magic) || BitConverter.ToInt32(meta, 8) != version)
			throw new InvalidDataException(mismatch);
		// The buffer is sized from the length stored in the file.
		var json = new byte[BitConverter.ToInt32(meta, 12)];
		f.ReadExactly(json);
		return System.Text.Json.JsonSerializer.Deserialize<T>(json)!;
	}

	public static void Write(Plan plan, IEnumerable<PsoDb.Rec> body)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(plan.FilePath)!);
		var tmp = plan.FilePath + ".tmp";
		try
		{
			using (var f = File.Create(tmp))
			{
				WriteHeader(f, "SCSKPLAN"u8, Version, plan);
				// BrotliStream only writes its tail when disposed, so the
				// streams are closed before the file is moved into place.
				using (var z = new BrotliStream(f, CompressionLevel.Optimal))
				using (var w = new BufferedStream(z, 1 << 20))
					foreach (var r in body) PsoDb.Write(w, r.Tag, r.Payload);
			}
			// The file at FilePath is only replaced once the temporary file is complete. After the
			// move the finally's Delete finds nothing, since File.Delete does not throw on a
			// missing file; on failure it removes the partial temporary file.
			File.Move(tmp, plan.FilePath, overwrite: true);
		}
		finally { File.Delete(tmp); }
	}

	public static (Plan Plan, IEnumerable<PsoDb.Rec> Body) Read(string path)
	{
		// Not in a using: on a bad header the catch disposes it, otherwise Body disposes it when
		// the returned sequence is enumerated to its end or disposed.
		var f = File.OpenRead(path);
		Plan plan;
		try
		{
			// FilePath is set to the path actually read, not whatever the header stored.
			plan = ReadHeader<Plan>(f, "SCSKPLAN"u8, Version, $"{path}: not a v{Version} plan") with { FilePath = path };
		}
		catch { f.Dispose(); throw; }
		return (plan, Body());

		// The file stream has to stay open until the body is read, so it is
		// disposed at the end of the returned sequence rather than above.
		IEnumerable<PsoDb.Rec> Body()
		{
			using (f)
			using (var z = new BrotliStream(f, CompressionMode.Decompress))
			using (var r = new BufferedStream(z, 1 << 20))
				foreach (var x in PsoDb.Read(r)) yield return x;
		}
	}
}
