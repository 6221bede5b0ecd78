using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

// The report you send when you press the box after a rating, and the refusals
// that say why not.
public sealed record CompatReport(
	// Detected identities.
	string GameId,
	string StoreBuildKey,

	// Every dial you set, regardless of what they got installed: a rating of
	// Maximum with Frame Generation also on is Maximum-with-FG, and saying so
	// is the whole point of rating.
	CompatChoice Choice,
	bool FrameGen,
	bool Upscaler,
	bool Mods,
	string CpuModel,
	string GpuModel,
	string GpuVendor,
	string DriverVersion,
	string WindowsBuild,
	string AppVersion,
	CompatCompile Compile
)
{
	/// <summary>
	/// Shared by WhyNot and callers, so the wording for an unknown build is the same everywhere.
	/// </summary>
	public const string NoBuild = "BelraRex can't tell which version of this game is installed.";

	// The Linux machine the report comes from, or null on Windows. It is kept
	// out of the serialised record: Body() adds its keys itself.
	[JsonIgnore]
	public LinuxSystem Linux { get; init; }

	// The canonical encoder: snake_case keys and snake_case enum values.
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
	};

	/// <summary>
	/// The bytes are UTF-8 JSON with snake_case keys, for example "game_id" and "store_build_key".
	/// </summary>
	public byte[] Body()
	{
		// Only the Windows path serialises the record directly; the Linux path rebuilds it as a
		// node so the three extra keys sit in the same object rather than a wrapper.
		if (Linux is null)
			return JsonSerializer.SerializeToUtf8Bytes(this, Json);
		// One body: the Windows keys plus three for Linux, so a report from
		// Linux differs from one from Windows by those keys and nothing else.
		var body = JsonSerializer.SerializeToNode(this, Json)!.AsObject();
		// Assigning into the node overwrites any key of the same name, so these three values win
		// over anything the record produced.
		body["os"] = "linux";
		body["os_build"] = Linux.Kernel;
		// A null Proton is written as a JSON null, so the key is present on every report from
		// Linux.
		body["proton_version"] = Linux.Proton;
		// The node is serialised with the same options so the output stays in the one snake_case
		// encoding.
		return JsonSerializer.SerializeToUtf8Bytes(body, Json);
	}

	// Says what the box sends, for whichever OS is running.
	public static string WhatIsSent => OperatingSystem.IsWindows()
		? "Sent with the rating: your CPU model, GPU model, driver version, Windows version, and what BelraRex compiled for this game. Nothing else."
		: "Sent with the rating: your CPU model, GPU model, driver version, Linux kernel version, the game's Proton version, and what BelraRex compiled for this game. Nothing else.";

	// Why the box is not pressed when it is not. One place, so the two aspects
	// cannot contradict each other.
	public static string WhyNot(GameState s, string vendor, bool linuxRefused = false) =>
			// Refusals in the order the box is blocked, first to last.
			linuxRefused ? "Reports aren't sent from Linux yet."
		: s.Game.Store == Store.Manual || s.Game.Version is null ? NoBuild
		: vendor is not ("nvidia" or "amd") ? "Ratings are for NVIDIA and AMD GPUs."
		: s.CompileFailed ? null
		: s.WarmedAt is null ? "Compile the game and play it once to rate how it ran."
		: s.PlayedAt is null || s.WarmedAt is not null && s.PlayedAt <= s.WarmedAt
			? "Play the game once since it compiled to rate how it ran."
		: null;

	// The key a build's sent record is filed under: the game and its version.
	public static string BuildKey(Game g) => g.Id + "@" + g.Version;

	// Major, minor and build of the running Windows.
	public static string ThisWindows =>
		Environment.OSVersion.Version is { Major: var ma, Minor: var mi, Build: var b }
			? $"{ma}.{mi}.{b}"
			: Environment.OSVersion.Version.ToString();

	// What the box sends about the machine, on whichever operating system the
	// library ran.
	public static string SystemLine(LinuxSystem linux, int? smartAppControl = null) =>
		linux is null
			? "Windows: " + ThisWindows + smartAppControl switch
			{
				1 => ", Smart App Control on",
				2 => ", Smart App Control in evaluation",
				_ => "",
			}
			: "Linux: " + linux.Kernel + ", Proton " + (linux.Proton ?? "unknown");

	// Where the cache finished on the 0-100 this game showed while compiling.
	public static CompatCompile CompileOf(GameState s, bool maximumPlans) =>
		new((s.Status != GameStatus.Uninstalled || s.WarmedAt is not null || s.CompileFailed)
				? s.CompileFailed ? CompatStatus.Failed
				: s.WarmedAt is null ? CompatStatus.InProgress
				: BelraRex.IsPartlyCompiled(s) ? CompatStatus.Partial
				: CompatStatus.Finished
			: CompatStatus.None, BelraRex.ShownPercent(s), s.Plan?.Recorded > 0,
			s.MaximumForGame ?? maximumPlans);
}

// The Linux machine a report comes from: its kernel version and the game's
// Proton version.
public sealed record LinuxSystem(string Kernel, string Proton)
{
	// "6.19.5-arch1-2" cannot be compared with a different machine's and carries
	// nothing the report needs.
	public static string ThisKernel =>
		Environment.OSVersion.Version is { Major: var ma, Minor: var mi }
			? $"{ma}.{mi}" : Environment.OSVersion.Version.ToString();
}

// Where the cache finished on the 0-100 the game showed while compiling.
public sealed record CompatCompile(
	CompatStatus Status,
	int? CoveragePct,
	bool Recorded,
	// The uncompressed compile asked for, saved when the warmup started rather
	// than read from the setting at reporting time: one toggle between the two
	// would report this compile as the other's.
	bool Maximum);

// When the report for this folder's build was sent and what was ticked then,
// beside it, so a folder copied in still knows.
public sealed record CompatSent(CompatChoice Choice, DateTimeOffset At)
{
	/// <summary>
	/// Kept in the game's own folder, so a copied folder carries its sent records with it.
	/// </summary>
	public const string FileName = "compat-sent.json";

	/// <summary>
	/// Returns null when the file is absent or has no entry for this build, so a new game version
	/// reads as never sent.
	/// </summary>
	public static CompatSent For(string gameDir, string buildKey) =>
		Community.Read<Dictionary<string, CompatSent>>(Path.Combine(gameDir, FileName)) is { } m
			&& m.GetValueOrDefault(buildKey) is { } r ? r : null;

	public static void Save(string gameDir, string buildKey, CompatSent sent)
	{
		var path = Path.Combine(gameDir, FileName);
		// A missing or unreadable file starts an empty map, so the first save for a folder creates
		// it.
		var m = Community.Read<Dictionary<string, CompatSent>>(path) ?? new();
		// Other builds' entries are kept: each build has one slot, and sending again for the same
		// build replaces its record.
		m[buildKey] = sent;
		// The folder is created before the write in case the game directory does not exist yet.
		Directory.CreateDirectory(gameDir);
		Community.Write(path, m);
	}
}
