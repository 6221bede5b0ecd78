using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraRex.Core.Vendors;

/// <summary>A Steam shader cache target with its limits.</summary>
public sealed record SteamTarget(string Name, long Limit, bool SteamFirst, long WithSlot = 0, bool Slot = false, long Headroom = 0);

/// <summary>
/// The NVIDIA PC-Linux vendor.
/// </summary>
public static class NvidiaLinux
{
	/// <summary>The profile name this vendor's bytes are named under.</summary>
	public const string Profile = "nvidia-linux-1";

	/// <summary>NVIDIA's own <c>CacheSize</c>.</summary>
	public const long CacheSize = 10L << 30;

	/// <summary>NVIDIA's line of the "indexes files above this size" gate.</summary>
	public const long CacheFileIndexed = 4L << 30;

	/// <summary>A non-final segment's closing limit, NVIDIA's own.</summary>
	public const long SegmentLimit = 3L << 29;

	/// <summary>A placed segment's own limit: 2^31.</summary>
	public const long PlacedSegmentLimit = 1L << 31;

	/// <summary>A Vulkan blob's limit.</summary>
	public const long VulkanLimit = 7L << 29;

	/// <summary>What a rewritten segment may grow to (×1.75 at most).</summary>
	public const double RewriteGrowth = 1.75;

	/// <summary>What a placed segment may grow to.</summary>
	public const double PlacedGrowth = 1.4;

	/// <summary>The shader cache's own warm budget.</summary>
	public const long WarmBudget = 9L << 30;

	/// <summary>The placed home's own cache size: 17 GiB.</summary>
	public const long PlacedCacheSize = 17L << 30;

	/// <summary>The Steam cache-file limit.</summary>
	public const long SteamCacheFile = 4227858432L;

	/// <summary>The merged targets' soft limit.</summary>
	public const long SteamMerged = 3758096384L;

	/// <summary>steamapp_shader_cache's own overrun headroom.</summary>
	public const long SlotHeadroom = 1140850688L;

	/// <summary>NVIDIA's own codec: the leaf-dictionary tree representation.</summary>
	public const SteamEntryCoding SteamCoding = SteamEntryCoding.LeafDictionary;

	/// <summary>The driver's own identification file.</summary>
	public const string ModuleVersionFile = "/proc/driver/nvidia/version";

	/// <summary>The gate's arithmetic: <c>size − 2^30</c>.</summary>
	public static long BudgetOf(long size)
	{
		// No lower bound: 10 GiB gives 9 GiB (WarmBudget), and a size under 2^30 gives a negative
		// value.
		return size - (1L<<30);
	}

	/// <summary>The driver's version from the <c>NVRM version:</c> line: the first whitespace-separated
	/// token of the form <c>MAJOR.MINOR(.PATCH)</c> made of ASCII digits. <c>null</c> iff there is none.</summary>
	public static string ModuleVersion(string text)
	{
		// Only the first line that starts with "NVRM version:" is read. The text is split on '\n'
		// alone, so a trailing '\r' stays on the last token.
		var line = text.Split('\n').FirstOrDefault(l => l.StartsWith("NVRM version:", StringComparison.Ordinal));
		if (line == null) return null;
		// Splits on spaces only, so tokens joined by a tab stay together and fail the digit check.
		return line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.FirstOrDefault(t =>
			{
				var p = t.Split('.');
				return p is { Length: 2 or 3 } && p.All(s => s.Length > 0 && s.All(char.IsAsciiDigit));
			});
	}

	/// <summary>Equality of two <c>MAJOR.MINOR(.PATCH)</c> version strings, a missing patch
	/// counting as zero.</summary>
	public static bool SameVersion(string a, string b)
	{
		var pa = Parts(a);
		var pb = Parts(b);
		// If either side fails to parse, the result is false, even for identical strings.
		return pa != null && pb != null && pa.AsSpan().SequenceEqual(pb);
	}

	// An exact two- or three-component dotted-int form, missing patch zero.
	private static int[] Parts(string version)
	{
		var p = version.Split('.');
		// TryParse also accepts signs and leading zeros, so "+535.054" parses like "535.54". A
		// part that overflows int makes the result null.
		if (p is not { Length: 2 or 3 } || !p.All(s => int.TryParse(s, out _))) return null;
		var v = new List<int>();
		v.AddRange(p.Select(int.Parse));
		// Pads to three parts, so "535.54" becomes [535, 54, 0] and equals "535.54.0".
		v.AddRange(Enumerable.Repeat(0, 3 - p.Length));
		return v.ToArray();
	}

	/// <summary>The realized shapes.</summary>
	public static VendorCaps Caps { get; } = new(
		Profile, true, false, false, false, RtCacheGranularity.WholeObject, false,
		CacheSize, "app-name", CacheFileIndexed, WarmBudget, null);

	/// <summary>The Steam shader cache targets and their cache-file limits.</summary>
	public static IReadOnlyList<SteamTarget> SteamTargets { get; } = [
		new("steam_shader_cache", SteamCacheFile, false),
		new("steamapp_merged_shader_cache", SteamMerged, true, SteamCacheFile),
		new("steamapp_shader_cache", 4L << 30, false, 0, true, SlotHeadroom),
	];
}
