using System.Buffers.Binary;
using K4os.Compression.LZ4;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.Frostbite;

/// Windowed block scan of a Frostbite .cas file.
internal static class Cas
{
	public const int MaxRaw = 0x40_0000;
	public const int MaxStored = 0x10_0000;

	private const int Window = 4 << 20;

	/// First eight bytes of a block, or false: big-endian 24-bit raw size with a zero top byte
	/// for decodable blocks; codec in byte 4; 20-bit stored size; the top nibble of byte 5 is 7.
	public static bool Header(ReadOnlySpan<byte> h, out int raw, out int stored, out byte codec, out bool decodable)
	{
		uint word = BinaryPrimitives.ReadUInt32BigEndian(h);
		raw = (int)(word & 0xFFFFFF);
		codec = h[4];
		stored = ((h[5] & 0xF) << 16) | BinaryPrimitives.ReadUInt16BigEndian(h[6..]);
		decodable = word >> 24 == 0 && codec switch
		{
			0 or 2 or 9 or 15 or 17 or 21 or 25 => true,
			_ => false,
		};
		// Unlike the decodable check, the marker and codec test ignore the top raw byte and the
		// codec's high bit, so such blocks are walked over but never decoded.
		bool wantable = ((h[5] & 0xF0) == 0x70) && ((codec & 0x7F) is 0 or 2 or 9 or 15 or 17 or 21 or 25);
		return wantable && raw is > 0 and <= MaxRaw && stored > 0
		                && (codec != 0 || stored == raw); // id0 is stored by construction
	}

	/// Receives each decoded block; returning false stops the walk.
	public delegate bool Block(long at, ReadOnlySpan<byte> raw, bool broken);

	/// <summary>
	/// Walks from <paramref name="from"/>, decoding blocks and passing them to
	/// <paramref name="sink"/>. budget limits the bytes walked. Returns bytes read:
	/// where the walk stopped.
	///
	/// With <paramref name="resync"/> cleared, the first block that neither decodes
	/// nor can be skipped ends the walk where it is.
	/// </summary>
	public static long Walk(
		SafeFileHandle h, long from, Block sink, CancellationToken ct,
		long budget = long.MaxValue, bool resync = true)
	{
		long len = RandomAccess.GetLength(h), end;
		byte[] win = new byte[Window];
		long winAt = 0;
		int winLen = 0;

		bool Load(long pos, int n)
		{
			if (pos >= winAt && pos + n <= winAt + winLen)
				return true;
			if (pos + n > len)
				return false;
			winAt = pos;
			// Reading from pos refills the whole window, so later headers and payloads usually
			// come from memory; a short read yields false.
			winLen = RandomAccess.Read(h, win.AsSpan(0, (int)Math.Min(win.Length, len - pos)), pos);
			return winLen >= n;
		}

		// Searches for the next position that looks like a block header.
		long Next(long q)
		{
			while (q + 8 <= len && q < end)
			{
				ct.ThrowIfCancellationRequested();
				if (!Load(q, 8))
					return len;
				// The window may hold fewer bytes than requested near the end of the file, so the
				// slice runs only to winLen.
				var buf = win.AsSpan((int)(q - winAt), winLen - (int)(q - winAt));
				for (int s = 0; s + 8 <= buf.Length; s++)
					if ((buf[s + 5] & 0xF0) == 0x70 && ((buf[s + 4] & 0x7F) is 0 or 2 or 9 or 15 or 17 or 21 or 25))
						return q + s;
				// Stepping back seven bytes lets a header that straddles the window edge be found
				// on the next load.
				q += Math.Max(1, buf.Length - 7);
			}
			return len;
		}

		byte[] raw = new byte[MaxRaw];
		using var decoders = new Decoders();

		long p = from;
		// Comparing the budget with the remaining length avoids computing from + budget when
		// budget is long.MaxValue; a budget of 1,000 from offset 500 in a 10,000-byte file stops
		// at 1,500.
		end = budget >= len - from ? len : from + budget; // overflow-safe
		bool synced = true, broken = false;
		while (p + 8 <= len && p < end)
		{
			ct.ThrowIfCancellationRequested();
			if (!Load(p, 8))
				break;

			if (Header(win.AsSpan((int)(p - winAt), 8), out var r, out var stored, out byte codec, out bool decodable)
				&& Load(p, 8 + stored))
			{
				if (decodable && decoders.Decode(codec, win, (int)(p - winAt) + 8, stored, raw.AsSpan(0, r)))
				{
					// A stop from the sink still counts the block it was given as read.
					if (!sink(p, raw.AsSpan(0, r), broken))
						return p + 8 + stored - from;
					broken = false;
					synced = true;
					p += 8 + stored;
					continue;
				}
				// After a good block the next header is trusted for its length, so an undecodable
				// block is stepped over whole; after resync it may be a false match, so the scan
				// moves on one byte instead.
				if (synced) // a confirmed block must start a block
				{
					broken = true;
					p += 8 + stored;
					continue;
				}
			}

			if (!resync)
				break;
			synced = false;
			broken = true;
			p = Next(p + 1);
		}
		return Math.Min(p, len) - from;
	}

	/// A decoder per codec in use, not per block: the zstd decompressor owns unmanaged memory.
	private sealed class Decoders : IDisposable
	{
		private readonly ZstdSharp.Decompressor zstd = new();
		private byte[] oodleIn = [];
		private byte[] oodleOut = [];

		public bool Decode(byte codec, byte[] src, int off, int count, Span<byte> dst)
		{
			try
			{
				switch (codec)
				{
					case 0:
						src.AsSpan(off, count).CopyTo(dst);
						return true;
					case 2:
						using (var inflater = new System.IO.Compression.ZLibStream(
							new System.IO.MemoryStream(src, off, count), System.IO.Compression.CompressionMode.Decompress))
						{
							inflater.ReadExactly(dst);
							// Any byte left after the expected size marks the block as wrong.
							return inflater.ReadByte() == -1;
						}
					case 9:
						return LZ4Codec.Decode(src.AsSpan(off, count), dst) == dst.Length;
					case 15:
						return zstd.Unwrap(src.AsSpan(off, count), dst) == dst.Length;
					default:
						// The staging buffers only grow, so repeated blocks reuse them.
						if (oodleIn.Length < count) oodleIn = new byte[Math.Max(count, MaxStored)];
						if (oodleOut.Length < dst.Length) oodleOut = new byte[Math.Max(dst.Length, 64 * 1024)];
						src.AsSpan(off, count).CopyTo(oodleIn);
						Decima.DecimaArchive.Decompress(oodleIn, count, oodleOut, dst.Length);
						oodleOut.AsSpan(0, dst.Length).CopyTo(dst);
						return true;
				}
			}
			catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.EndOfStreamException or ZstdSharp.ZstdException or ArgumentException or IndexOutOfRangeException)
			{
				return false;
			}
		}

		public void Dispose() => zstd.Dispose();
	}
}
