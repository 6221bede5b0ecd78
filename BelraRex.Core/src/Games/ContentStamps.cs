using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.Games;

/// A change mark for one of a game's files: its size and a SHA-1 of its first
/// and last 64 KiB, reused from a per-folder cache while its size, time and
/// identity don't move. The cache is ours to throw away — whatever it can't say
/// is read again.
public static class ContentStamps
{
	/// <summary>
	/// 65536 bytes at each end.
	/// </summary>
	public const int EdgeBytes = 64 << 10;

	public const string CacheFile = "content-edges.txt";

	/// The catalogue's own edge form: <c>rel|size|edges</c>, or <c>rel|gone</c>.
	public static string Of(string rel, string path)
	{
		rel = Rel(rel);
		string line;
		// With no cache on this flow, every file is read in full and nothing is saved.
		var c = current.Value;
		try
		{
			var info = new FileInfo(path);
			if (!info.Exists)
				line = $"{rel}|gone\n";
			else
			{
				var size = info.Length;
				string? id = null;
				if (c is not null)
				{
					var identity = App.KeyFiles.Identity(path);
					// The key joins size, write time and identity. An identity that isn't usable
					// leaves id null, so the file is re-read every time and never cached.
					if (Usable(identity)) id = $"{size}|{info.LastWriteTimeUtc.Ticks}|{identity}";
				}
				var e = id is null ? null : c!.Known(rel, id);
				if (e is null)
				{
					using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, share: FileShare.ReadWrite | FileShare.Delete);
					// The size moved between the stat and the open; marking it gone keeps one mark
					// from mixing two sizes.
					if (RandomAccess.GetLength(h) != size) return $"{rel}|gone\n";
					e = Edges(h, size); if (id is not null) c!.Add(rel, id, e);
				}
				line = $"{rel}|{size}|{e}\n";
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { line = $"{rel}|gone\n"; }
		return line;
	}

	/// The same, for a file the caller holds open.
	public static string Of(string rel, SafeFileHandle h)
	{
		rel = Rel(rel);
		try
		{
			var size = RandomAccess.GetLength(h);
			return $"{rel}|{size}|{Edges(h, size)}\n";
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"{rel}|gone\n"; }
	}

	/// Normalised to the catalogue's own rel form — backslashes, lower case, and
	/// only the file name for a path that is rooted or leaves the folder — so the
	/// cache and the mark agree on one file's name.
	private static string Rel(string rel)
	{
		rel = rel.Replace('/', '\\');
		if (rel.StartsWith("..", StringComparison.Ordinal) || rel.StartsWith('\\') || rel.Contains(':'))
			rel = rel[(rel.LastIndexOf('\\') + 1)..];
		return rel.ToLowerInvariant();
	}

	private static bool Usable(string id)
	{
		var parts = id.Split('/');
		// An identity counts only as two non-empty parts split by '/', with a first part other
		// than "0".
		return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 && parts[0] != "0";
	}

	private static string Edges(SafeFileHandle h, long size)
	{
		// For 100,000 bytes: first is 65536 and last is 34464, so every byte is hashed once. For
		// 200,000 bytes the last 65536 start at 134464. For 10 bytes last is 0. For 0 bytes an
		// empty buffer is hashed.
		var first = (int)Math.Min(size, EdgeBytes);
		var last = (int)Math.Min(size - first, EdgeBytes);
		var buf = new byte[first + last];
		Read(h, buf.AsSpan(0, first), 0);
		Read(h, buf.AsSpan(first), size - last);
		return Convert.ToHexStringLower(SHA1.HashData(buf));
	}

	/// Exactly as much as asked for: a read that stops short is one that can't be
	/// read at all.
	private static void Read(SafeFileHandle h, Span<byte> into, long at)
	{
		for (int done = 0; done < into.Length;)
		{
			var n = RandomAccess.Read(h, into[done..], at + done);
			// EndOfStreamException is an IOException, so the callers turn a short read into
			// "gone".
			if (n <= 0) throw new EndOfStreamException();
			done += n;
		}
	}

	public static IDisposable Cached(string gameDir) => new Cache(Path.Combine(gameDir, CacheFile));

	/// The cache in use on this flow, if any: the marks saved last time, keyed by
	/// file and reused while its size, time and identity match.
	private static readonly AsyncLocal<Cache?> current = new();

	private sealed class Cache : IDisposable
	{
		private readonly string file;
		private readonly Cache? outer;
		private readonly Dictionary<string, (string Key, string Sha)> loaded = new(StringComparer.Ordinal);
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Key, string Sha)> taken = new(StringComparer.Ordinal);

		public Cache(string file)
		{
			this.file = file;
			try
			{
				var text = File.ReadAllText(file);
				var nl = text.IndexOf('\n') + 1;
				// The first line must be the SHA-1 of the rest. Otherwise nothing is loaded, and
				// every file is read again.
				if (nl > 0 && text[..(nl - 1)] == Sum(text[nl..]))
					foreach (var l in text[nl..].Split('\n', StringSplitOptions.RemoveEmptyEntries))
					{
						var p = l.Split('|');
						// Rows that don't have five fields with a 40-character sha are skipped one
						// by one.
						if (p is [var size, var time, { Length: > 0 } id, { Length: 40 } sha, { Length: > 0 } rel])
							loaded[rel] = ($"{size}|{time}|{id}", sha);
					}
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { loaded.Clear(); }
			// Caches nest, and Dispose puts the outer one back.
			outer = current.Value;
			current.Value = this;
		}

		/// <summary>
		/// A hit is copied into taken so that it survives the next save. Loaded rows never asked
		/// for are dropped when the file is written.
		/// </summary>
		public string? Known(string rel, string key) => taken.TryGetValue(rel, out var t) ||
			loaded.TryGetValue(rel, out t) ? t.Key == key ? Add(rel, key, t.Sha) : null : null;

		public string Add(string rel, string key, string sha)
		{ taken[rel] = (key, sha); return sha; }

		private static string Sum(string body) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(body)));

		public void Dispose()
		{
			// The outer cache is restored before any write, so a failed write still unwinds the
			// nesting.
			current.Value = outer;
			// What's here is what was already saved, so there's nothing to write.
			if (taken.Count == loaded.Count && taken.All(t =>
				loaded.TryGetValue(t.Key, out var s) && s.Key == t.Value.Key && s.Sha == t.Value.Sha)) return;
			var body = new StringBuilder();
			// Sorting by rel gives the same bytes for the same marks.
			foreach (var (rel, (key, sha)) in taken.OrderBy(t => t.Key, StringComparer.Ordinal))
				body.Append($"{key}|{sha}|{rel}\n");
			var text = body.ToString();
			// Losing it to a crash is one we recompute — a wrong copy of it is the thing
			// that could matter, so the write is the one that has to be atomic.
			try { App.AppStore.WriteAtomic(file, Encoding.UTF8.GetBytes(Sum(text) + "\n" + text), false); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}
}
