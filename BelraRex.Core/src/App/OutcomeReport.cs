using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// The wire payload: everything about one play that improves a sender's next decision.
/// Optional fields are OMITTED rather than null so an older sender's payloads stay byte-stable.
public sealed record OutcomeReport(
    string ContentHash,
    string Vendor,
    string GpuModel,
    string DriverVersion,
    string AppVersion,
    string RsRule,
    int PlannerVersion,
    // Compile-keyed-unknown count; null (omitted) on pure hit-validation reports.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? Cold = 0,
    // 4, not 1: separate buckets are what let SLOW survive when Ray Query adds thousands of FAST ones.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? Keys = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IdentityReport? Identity = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    HitCheck? HitCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ColdTupleKnown = null)
{
    /// Upper bound on the keys one report carries; `Build` takes at most this many.
    public const int MaxKeys = 100000;

    /// The older bound on `Keys`.
    public const int OldMaxKeys = 2000;

    public static OutcomeReport? Build(
        string csvPath,
        string exeFileName,
        DateTimeOffset after,
        PlayWindow? played,
        IReadOnlySet<string> rayQuery,
        OutcomeReport about,
        long minCreates = 1,
        PlayWindow? hitRun = null)
    {
        var a = SessionLog.Launches(csvPath, 0).ToList();
        for (var i = 0; i < a.Count; i++)
        {
            var l = a[i];
            // Launches with no start, or started at or before `after`, are skipped; the first
            // qualifying launch in log order is the one reported.
            if (l.Start is not { } st || st <= after.ToUnixTimeMilliseconds())
            {
                continue;
            }

            if (SessionLog.OtherExe(l.Exe, exeFileName))
            {
                continue;
            }

            var playedCovers = played is { } p && p.From.ToUnixTimeMilliseconds() <= st && st <= p.To.ToUnixTimeMilliseconds();
            // The last launch with no end may still be running; it is reported only when the
            // game's own played window covers its start.
            if (i == a.Count - 1 && l.End is null && !playedCovers)
            {
                return null;
            }

            if (l.Creates.Count(c => c.Kind is 'C' or 'G' or 'S') < minCreates)
            {
                continue;
            }

            // Keys repeat across one launch's creates; report each with its raw slowest time.
            var latest = new Dictionary<string, double>();
            long cold = 0, coldKnown = 0;
            foreach (var c in l.Creates)
            {
                // 'A' and 'R' creates never count, even when `IsCompile` would accept them.
                if (c.Kind is 'A' or 'R' || !SessionLog.IsCompile(c.Kind, c.Ms, c.Specializer, rayQuery))
                {
                    continue;
                }

                cold++;
                coldKnown += c.Item7 ? 1 : 0;

                if (c.Specializer is { Length: 40 } s
                    && s.All(char.IsAsciiHexDigit))
                {
                    // Only a 40-char hex Specializer becomes a key; any other shape is dropped.
                    latest[s.ToLowerInvariant()] = Math.Max(c.Ms, latest.GetValueOrDefault(s.ToLowerInvariant()));
                }
            }

            // Four buckets by time, slowest first inside each; `Slowest` keeps the slow buckets first.
            var buckets = new List<byte>[] { [], [], [], [] };
            // Ties in time are broken by ordinal key order, so the same log always yields the same
            // bytes.
            foreach (var (hex, ms) in latest
                .OrderByDescending(k => k.Value)
                .ThenBy(k => k.Key, StringComparer.Ordinal)
                .Take(MaxKeys))
            {
                // Bucket bounds in ms: under 10, under 50, under 200, else slowest; e.g. 120 ms
                // lands in bucket 2. Each bucket is the concatenated raw 20-byte keys.
                buckets[ms < 10 ? 0 : ms < 50 ? 1 : ms < 200 ? 2 : 3].AddRange(Convert.FromHexString(hex));
            }

            // HitCheck only rides a play the hit run covers.
            var covered = hitRun is { } h && h.From.ToUnixTimeMilliseconds() <= st
                          && st <= h.To.ToUnixTimeMilliseconds();
            var hit = covered ? about.HitCheck : null;

            return about with
            {
                Cold = cold,
                Keys = buckets.Select(b => Base64Url.EncodeToString([.. b])).ToArray(),
                HitCheck = hit,
                ColdTupleKnown = about.ColdTupleKnown is { } && !l.Vulkan ? coldKnown : null,
            };
        }

        return null;
    }

    /// A report carrying only `about`'s HitCheck, taken when the log holds no newer launch
    /// of this game; null otherwise.
    public static OutcomeReport? HitCheckOnly(
        string csvPath,
        string exeFileName,
        DateTimeOffset after,
        OutcomeReport about)
    {
        // Any newer launch of this game means `Build` should carry the HitCheck instead, so this
        // returns null.
        if (about.HitCheck is not { } h || SessionLog.Launches(csvPath, 0)
                .Any(l => l.Start is { } st && st > after.ToUnixTimeMilliseconds()
                    && !SessionLog.OtherExe(l.Exe, exeFileName)))
        {
            return null;
        }

        // GPU model, driver and rule are left null and `Cold` is omitted, marking this as a
        // hit-validation-only report.
        return new(about.ContentHash, about.Vendor, null, null, about.AppVersion, null,
            about.PlannerVersion, Cold: null, HitCheck: h);
    }

    /// Clamps `Keys` to at most `max` keys, taken from the SLOW tail — the buckets are
    /// fastest-first, so the slowest buckets are kept first.
    public OutcomeReport Slowest(int max)
    {
        var clamped = new string[4];
        // Walks buckets 3 down to 0, so the slow buckets spend the budget before the fast ones;
        // once `max` reaches zero the remaining buckets encode as empty strings.
        for (var i = 3; i >= 0; i--)
        {
            // Requires `Keys` to hold four entries, as `Build` produces.
            var bytes = Base64Url.DecodeFromChars(Keys![i]);
            // Each key is 20 raw bytes (40 hex chars decoded), so whole keys are counted from the
            // byte length and the kept prefix stays on a key boundary.
            var n = Math.Min(bytes.Length / 20, max);
            clamped[i] = Base64Url.EncodeToString(bytes.AsSpan(0, n * 20));
            max -= n;
        }

        return this with { Keys = clamped };
    }
}
