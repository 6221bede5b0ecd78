using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BelraRex.Core.Planning;

namespace BelraRex.Core.App;

/// <summary>
/// The community pool table: a sequence of fixed-size records, keyed by the hash of what
/// each entry was built from, read into per-bucket lookup tables. A file that does not
/// carry the format-1 header is refused rather than guessed at.
/// </summary>
public sealed class CommunityManifest
{
    public const int RecordSize = 0x50;
    public const int MaxLegacyHashes = 2;

    public uint Epoch { get; }
    public long Length { get; private init; }

    private readonly Dictionary<string, CommunityEntry> entries = [];
    private readonly Dictionary<string, CommunityEntry> fulls = [];
    private readonly Dictionary<string, CommunityEntry> packs = [];
    private readonly Dictionary<string, CommunityEntry> draws = [];
    private readonly Dictionary<string, CommunityEntry> vulkans = [];
    private readonly Dictionary<string, string> aliases = [];
    private readonly Dictionary<string, OfficialEntry> officials = [];

    private CommunityManifest(uint epoch) { Epoch = epoch; }

    /// <summary>
    /// Walks the 80-byte records after the header record: entries land in their bucket by
    /// tag byte, aliases map a game identity to a .scs hash, tombstones delete, and unknown
    /// tag bytes are skipped. Throws InvalidDataException when the header is not format 1
    /// or the length is not a whole number of records.
    /// </summary>
    public static CommunityManifest Parse(ReadOnlySpan<byte> file)
    {
        // The first record is the header and must be a full 80 bytes; a trailing partial record
        // makes the whole file invalid rather than silently truncated.
        if (file.Length < RecordSize || file.Length % RecordSize != 0
            || file[0] != 0x4D || file[1] != 0x01)
            throw new InvalidDataException("not a format-1 community manifest");
        // Epoch is read from header bytes 4..8, little-endian.
        var m = new CommunityManifest(BinaryPrimitives.ReadUInt32LittleEndian(file[4..]))
        { Length = file.Length };
        for (int i = RecordSize; i < file.Length; i += RecordSize)
        {
            var r = file.Slice(i, RecordSize);
            // Every record kind keys on bytes 4..24 as 40 lowercase hex characters, so a tombstone
            // or alias clears or points at entries written by any other tag.
            string key = Convert.ToHexStringLower(r.Slice(4, 20));
            // Unknown tag bytes fall through to the default branch, so files carrying newer record
            // kinds still parse.
            switch ((char)r[0])
            {
                case 'E' or 'X' or 'P' or 'D' or 'V':
                    // 'D' is the only tag that reaches the default arm, because the case above
                    // admits only five tags.
                    var bucket = r[0] switch
                    {
                        (byte)'E' => m.entries,
                        (byte)'X' => m.fulls,
                        (byte)'P' => m.packs,
                        (byte)'V' => m.vulkans,
                        _ => m.draws,
                    };
                    // A later record with the same key overwrites an earlier one in its bucket, so
                    // the file is read as an ordered log and the last write wins.
                    bucket[key] = new CommunityEntry(key,
                        Convert.ToHexStringLower(r.Slice(24, 32)),
                        BinaryPrimitives.ReadUInt32LittleEndian(r[56..]),
                        (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(r[60..])),
                        BinaryPrimitives.ReadUInt16LittleEndian(r[2..]), r[0] == (byte)'X');
                    break;
                case 'O':
                    // An all-zero hash range is the tombstone.
                    if (!r.Slice(24, 32).ContainsAnyExcept((byte)0))
                        m.officials.Remove(key);
                    else m.officials[key] = new OfficialEntry(key,
                        Convert.ToHexStringLower(r.Slice(24, 32)),
                        BinaryPrimitives.ReadUInt32LittleEndian(r[56..]),
                        (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(r[60..])),
                        (OfficialVisibility)r[1]);
                    break;
                case 'A':
                    // Only 20 bytes are taken here, 40 hex characters, the same width as a key, so
                    // the alias target can be probed directly as a content hash.
                    m.aliases[key] = Convert.ToHexStringLower(r.Slice(24, 20));
                    break;
                case 'T':
                    // A tombstone removes the key from every bucket except aliases, which have to
                    // be overwritten by a later 'A' record instead.
                    m.entries.Remove(key);
                    m.fulls.Remove(key);
                    m.packs.Remove(key);
                    m.draws.Remove(key);
                    m.vulkans.Remove(key);
                    m.officials.Remove(key);
                    break;
                default:
                    break;
            }
        }
        return m;
    }

    /// <summary>The alias key for a game as this machine knows it, or null when the game
    /// has no version.</summary>
    public static string? AliasKey(Game g) =>
        g.Version is { Length: > 0 } v
            ? Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(g.Id + "@" + v)))
            : null;

    /// <summary>
    /// Only the count of the pack bucket is checked; nothing is looked up.
    /// </summary>
    public bool HasPacks => packs.Count > 0;
    public CommunityEntry? FindPack(string packKey) =>
        packs.GetValueOrDefault(HashOnly.PackHash(packKey));
    /// <summary>The pooled first-pass draw set for this archive, or null. No alias key.</summary>
    public CommunityEntry? FindDraws(string? contentHash) =>
        !ShaderIndex.IsEmpty(contentHash)
            ? draws.GetValueOrDefault(HashOnly.PackHash(HashOnly.DrawsKey(contentHash)))
            : null;
    /// <summary>The pooled Vulkan baseline for a store-build key, or null.</summary>
    public CommunityEntry? FindVulkan(string storeBuildKey) =>
        vulkans.GetValueOrDefault(HashOnly.PackHash(HashOnly.VulkanKey(storeBuildKey)));

    /// <summary>
    /// The community entry for a mod archive by its .scs hash, else by the game's alias
    /// for it. With <paramref name="full"/>, the full-extent ('X') bucket is tried first.
    /// </summary>
    public CommunityEntry? Find(Game g, string? contentHash, bool full = false)
    {
        // The full-extent bucket is only probed on request; a miss there falls back to the
        // ordinary entries bucket under the same key.
        var f = full ? Lookup(fulls, g, contentHash) : null;
        return f ?? Lookup(entries, g, contentHash);
    }

    /// <summary>Among one archive's current .scs hash, up to two legacy ones and its
    /// game-identity fallback, the entry with the most uploaders, then the most PSOs.</summary>
    public CommunityEntry? FindRichest(Game g, string? contentHash,
        IReadOnlyList<string> legacyHashes, bool full = false)
    {
        // Only the first two legacy hashes are consulted; the current hash goes first, so when
        // counts tie MaxBy keeps it ahead of the legacy and alias candidates.
        if (contentHash is not null && legacyHashes is { Count: > 0 })
            return Enumerable.Prepend(legacyHashes.Take(MaxLegacyHashes), contentHash)
                .Select(h => Find(g, h, full)).Append(Find(g, null, full))
                .OfType<CommunityEntry>().MaxBy(e => (e.Uploaders, e.Psos));
        return Find(g, contentHash, full) ?? Find(g, null, full);
    }

    /// <summary>The official entry for a base archive by its .scs hash, else by the game's
    /// alias for it.</summary>
    public OfficialEntry? FindOfficial(Game g, string? contentHash) =>
        Lookup(officials, g, contentHash);

    /// <summary>
    /// Resolves the key from the content hash, or from the game's alias when no hash is
    /// given, then probes the dictionary.
    /// </summary>
    private T? Lookup<T>(Dictionary<string, T> by, Game g, string? contentHash) where T : class =>
        (contentHash ?? (AliasKey(g) is { } a && aliases.TryGetValue(a, out var h) ? h : null)) is { } c
                && !ShaderIndex.IsEmpty(c)
            ? by.GetValueOrDefault(c)
            : null;
}
