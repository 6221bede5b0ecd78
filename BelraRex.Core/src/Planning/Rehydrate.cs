using System.Security.Cryptography;
using BelraRex.Core.RedEngine;

namespace BelraRex.Core.Planning;

/// The outcome of re-attaching the blobs a hash-only database references.
public sealed record RehydrateResult(int Referenced, int AlreadyPresent, int Found,
    IReadOnlyList<string> Missing, bool? ContentHashMatches, long OutputBytes,
    // How many of the Found came from the extra blob source rather than the game reader.
    int FoundInMiddleware = 0)
{
    // "Complete" is about the missing list only: no references at all also counts.
    public bool Complete => Missing.Count == 0;
}

/// <summary><c>scsk rehydrate</c>: re-attach the SHA1 blobs a hash-only database references
/// instead of inlining. The blobs are read from the game through the engine reader and
/// written as they come, next to the database's own records.</summary>
public static class Rehydrate
{
    /// <summary>Every blob SHA1 a parsed record set reads: the PSOs' stages and root
    /// signatures, an item's maps, a state object's libraries and root signatures,
    /// an RT item's blobs. The all-zero SHA1 is not a reference.</summary>
    public static HashSet<string> References(IEnumerable<PsoDb.Rec> records)
    {
        var refs = new HashSet<string>();
        foreach (var rec in records)
            switch (rec.Tag)
            {
                case 'C' or 'G' or 'S':
                {
                    var p = PsoDb.Parse(rec);
                    refs.UnionWith(p.Stages.Values);
                    refs.Add(p.Rs);
                    break;
                }
                case 'P':
                {
                    var (_, rs, stages) = PsoDb.ParseItem(rec.Payload);
                    refs.UnionWith(stages.Values);
                    refs.Add(rs);
                    break;
                }
                // A dedup-v2 v1 item: the blob ref at offset 4.
                case '1':
                    refs.Add(PsoDb.Hex(rec.Payload.AsSpan(4, 20)));
                    break;
                // A dedup-v2 v2 item: the refs at offsets 0 and 20.
                case '2':
                    refs.Add(PsoDb.Hex(rec.Payload.AsSpan(0, 20)));
                    refs.Add(PsoDb.Hex(rec.Payload.AsSpan(20, 20)));
                    break;
                // A draw item's four shader references.
                case '3' or 'D':
                {
                    var draw = PsoDb.ParseDraw11(rec.Payload);
                    // Unused stages may carry the all-zero SHA1; the removal below discards them.
                    refs.UnionWith(new[] { draw.Vs, draw.Gs, draw.Hs, draw.Ds });
                    break;
                }
                case 'A':
                case 'R':
                {
                    var st = PsoDb.ParseStateObject(rec);
                    refs.UnionWith(st.Libraries);
                    refs.UnionWith(st.RootSignatures);
                    break;
                }
                case 'Y':
                {
                    var it = RtCollections.ParseItem(rec.Payload);
                    refs.UnionWith(new[] { it.Library, it.Global, it.LocalRayGen, it.LocalOther });
                    break;
                }
                // An RT state's referenced blobs.
                case 'H':
                {
                    var it = RedRayTracing.ParseItem(rec.Payload);
                    refs.UnionWith(new[] { it.ClosestHit, it.AnyHit ?? PsoDb.Zero, it.Shape.Global, it.Local });
                    break;
                }
            }
        // Absent references show up as the all-zero SHA1 (a null AnyHit is mapped to it too), so
        // it is dropped once here rather than checked in every case.
        refs.Remove(PsoDb.Zero);
        return refs;
    }

    /// <summary>Reads the blobs <paramref name="hashOnlyDb"/> references but does not carry,
    /// from the game, and writes the same records with the found blobs inlined into
    /// <paramref name="outDb"/> (temp file, rename-into-place).
    ///
    /// <paramref name="expectedContentHash"/> is compared against the
    /// <see cref="ShaderIndex"/> content hash, case-insensitively, when both are given.
    /// <paramref name="moreBlobs"/> supplies extra blobs keyed by hash, asked only for
    /// references the game reader could not provide, hash-verified here too.</summary>
    public static RehydrateResult Run(string hashOnlyDb, string outDb, Game game,
        EngineInfo engine, IEngineReader reader, ShaderIndex? index = null,
        string? expectedContentHash = null, CancellationToken ct = default,
        Func<IReadOnlySet<string>, IEnumerable<(string Hash, byte[] Bytes)>>? moreBlobs = null,
        Action<string, long, long>? steps = null)
    {
        var records = PsoDb.Read(hashOnlyDb).ToArray();
        // The hashes of blobs the input already carries, taken from the first 20 bytes of each 'B'
        // payload.
        var have = records.Where(r => r.Tag == 'B')
                          .Select(r => PsoDb.Hex(r.Payload.AsSpan(0, 20))).ToHashSet();
        var refs = References(records);
        // Only references with no blob in the input are fetched, so existing blobs are never read
        // or written twice.
        var want = refs.Where(h => !have.Contains(h)).ToHashSet();

        var directory = Path.GetDirectoryName(Path.GetFullPath(outDb))!;
        Directory.CreateDirectory(directory);
        // The temp file sits in the output's own directory, so the move below stays on one volume
        // and replaces the file in a single step.
        var tmp = Path.Combine(directory, Path.GetFileName(outDb) + ".tmp");
        var found = new HashSet<string>();
        var inMiddleware = 0;
        List<string> missing;
        bool? hashMatches;
        try
        {
            using (var stream = new BufferedStream(File.Create(tmp), 1 << 20))
            {
                // Blobs are written before any non-blob record: first the existing ones, then the
                // game's, then the extra source's. The remaining records follow at the end.
                foreach (var r in records.Where(r => r.Tag == 'B'))
                    PsoDb.Write(stream, 'B', r.Payload);
                if (want.Count > 0) reader.ReadShaders(game, engine, want, (h, b) =>
                {
                    // WriteBlob is not thread-safe and ReadShaders may report from worker threads.
                    lock (found)
                        if (want.Contains(h) && found.Add(h))
                        {
                            PsoDb.WriteBlob(stream, h, b);
                            // Progress under the lock: found of wanted.
                            steps?.Invoke("recorded shaders read from the game", found.Count, want.Count);
                        }
                }, ct);
                if (moreBlobs is not null)
                {
                    // Only the references the game reader did not provide.
                    var still = want.Where(h => !found.Contains(h)).ToHashSet();
                    if (still is { Count: > 0 })
                        foreach (var (hash, bytes) in moreBlobs(still))
                        {
                            ct.ThrowIfCancellationRequested();
                            // Hashes that were not requested, or already came in from this source,
                            // are skipped.
                            if (!still.Contains(hash) || found.Contains(hash)) continue;
                            // A blob whose SHA1 differs from its key is skipped without error and
                            // stays in the missing list.
                            if (PsoDb.Hex(SHA1.HashData(bytes)) != hash) continue;
                            found.Add(hash);
                            PsoDb.WriteBlob(stream, hash, bytes);
                            inMiddleware++;
                        }
                }
                foreach (var r in records.Where(r => r.Tag != 'B'))
                    PsoDb.Write(stream, r.Tag, r.Payload);
            }
            // An existing output file is replaced.
            File.Move(tmp, outDb, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and the delete does nothing.
            // After a failure or cancellation it removes the partial file.
            File.Delete(tmp);
        }

        // Ordinal sorting gives a stable order for reporting.
        missing = want.Where(h => !found.Contains(h)).OrderBy(h => h, StringComparer.Ordinal).ToList();
        // Null unless both an index and an expected hash were given.
        hashMatches = index is not null && expectedContentHash is not null
            ? string.Equals(index.ContentHash, expectedContentHash, StringComparison.OrdinalIgnoreCase)
            : null;
        // AlreadyPresent counts references the input already carried: with 10 references and 3
        // wanted, it is 7.
        return new RehydrateResult(refs.Count, refs.Count - want.Count, found.Count, missing,
            hashMatches, new FileInfo(outDb).Length, inMiddleware);
    }
}
