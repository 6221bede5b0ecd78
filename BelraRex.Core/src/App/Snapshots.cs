using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>
/// Keeps per-game session snapshots, one JSON file per launch, pruned to the newest Keep unpinned
/// files plus every pinned one.
/// </summary>
public static class Snapshots {
    public const int Keep = 20;

    /// <summary>
    /// Builds a version-1 snapshot. CleanExit holds when the log context says the run ended, or the
    /// launch time falls inside the played window, both bounds inclusive. FrameGen is true when any
    /// frame was displayed, unknown (null) when the context reports frame generation but none were
    /// displayed, else false.
    /// </summary>
    public static SessionSnapshot Of(FrameReport r, PlayWindow played, string driverId, string driverVersion,
        string build, DateTimeOffset? warmedAt) {
        var ctx = FrameLog.ContextOf(r);
        return new(1, r.LaunchUnixMs, r.Duration.TotalMilliseconds, r.Startup.TotalMilliseconds,
            r.Frames, r.Low1PctFps, r.PlaySeconds, r.AvgFps, r.Hitches, r.Peaks, r.Creates,
            driverId, driverVersion, build, warmedAt,
            SwapChain: ctx?.SwapChain,
            // An interrupted run is one that didn't exit cleanly.
            CleanExit: (ctx?.Ended ?? false) || played is { } p
                && p.From.ToUnixTimeMilliseconds() <= r.LaunchUnixMs
                && r.LaunchUnixMs <= p.To.ToUnixTimeMilliseconds(),
            Overlay: ctx?.Overlay ?? false,
            FullScreen: false,
            D3D11: ctx?.D3D11 ?? false,
            FrameGen: r.DisplayedFrames > 0 ? true
                : ctx?.FrameGen == true ? null : false);
    }

    /// <summary>
    /// Atomic: the daemon writes here while the GUI reads. Serialized under the sessions folder's lock
    /// with a re-read inside it.
    /// </summary>
    public static void Write(AppStore store, string gameId, SessionSnapshot s) {
        var dir = Dir(store, gameId);
        var path = PathOf(dir, s.LaunchUnixMs);
        // Dedup: the daemon writes a snapshot when a session completes, and the GUI can write the
        // same one when it imports the finished log. If a snapshot for this launch already exists
        // with the same duration and frame count, skip the re-write; this prevents two snapshots
        // per completed session.
        if (Same(Load(path), s))
            return;
        // The check above skips the lock in the common duplicate case. The re-read here catches a
        // writer that got in between the two.
        AppStore.Locked(dir, () => {
            var old = Load(path);
            if (Same(old, s))
                return; // exact dupe, not a revision
            // A revision keeps the stored pin and tag, so a re-import never drops them.
            if (old is not null)
                s = s with { Pinned = old.Pinned, Tag = old.Tag };
            // V is forced to 1 because Load rejects any other version.
            Save(path, s with { V = 1 });
            Prune(dir);
        }, LockWait);
    }

    /// <summary>
    /// Duration, frame count and clean-exit flag decide sameness. A change in any of them is a
    /// revision and gets written.
    /// </summary>
    static bool Same(SessionSnapshot? old, SessionSnapshot s)
        => old is not null && old.DurationMs == s.DurationMs && old.Frames == s.Frames
           && old.CleanExit == s.CleanExit; // an interrupted run re-imports clean once the game exits

    /// <summary>Null when no snapshot of that session survived.</summary>
    public static SessionSnapshot? Read(AppStore store, string gameId, long launchUnixMs)
        => Load(PathOf(Dir(store, gameId), launchUnixMs));

    /// <summary>Newest first. Unreadable files are skipped.</summary>
    public static IReadOnlyList<SessionSnapshot> List(AppStore store, string gameId)
        => [.. Files(Dir(store, gameId)).Select(f => Load(f.Path)).OfType<SessionSnapshot>()];

    /// <summary>Tags a session or unpins it. False when nothing is recorded for that launch.</summary>
    public static bool Pin(AppStore store, string gameId, long launchUnixMs, string? tag) {
        var dir = Dir(store, gameId);
        var found = false;
        // found is set inside the locked callback and read only after Locked returns.
        AppStore.Locked(dir, () => {
            var path = PathOf(dir, launchUnixMs);
            var s = Load(path);
            if (s is null) return;
            found = true;
            Save(path, s with { Pinned = tag is not null, Tag = tag });
            if (tag is null) Prune(dir); // an unpinned snapshot past the newest Keep goes now
        }, LockWait);
        return found;
    }

    static string Dir(AppStore store, string gameId) => Path.Combine(store.GameDir(gameId), "sessions");

    static string PathOf(string dir, long launchUnixMs) =>
        Path.Combine(dir, launchUnixMs.ToString(CultureInfo.InvariantCulture) + ".json");

    /// <summary>
    /// Only files named by an invariant-culture integer count. Other names are ignored by both
    /// listing and pruning. The newest launch comes first.
    /// </summary>
    static IEnumerable<(long Launch, string Path)> Files(string dir) =>
        !Directory.Exists(dir)
            ? Array.Empty<(long, string)>()
            : Directory.EnumerateFiles(dir, "*.json")
                .Select(f => (Ok: long.TryParse(Path.GetFileNameWithoutExtension(f),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var n), Launch: n, Path: f))
                .Where(x => x.Ok).Select(x => (x.Launch, x.Path)).OrderByDescending(x => x.Launch);

    /// <summary>
    /// Pinned files never count toward Keep. For example, 25 files with 3 pinned leave 22 unpinned,
    /// so 2 are deleted and 23 remain. An unreadable file counts as unpinned.
    /// </summary>
    static void Prune(string dir) {
        var all = Files(dir).ToList(); // newest first
        if (all.Count <= Keep) return;
        foreach (var f in all.Where(f => Load(f.Path) is not { Pinned: true }).Skip(Keep))
            File.Delete(f.Path);
    }

    /// <summary>Null on a missing, half written or hand edited file.</summary>
    static SessionSnapshot? Load(string path) {
        try {
            // Sharing write and delete lets a read proceed while the daemon replaces or prunes the
            // file.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var s = JsonSerializer.Deserialize<SessionSnapshot>(f, Json);
            // A file with any other version reads as null, so listing skips it.
            return s is { V: 1 } ? s : null;
        } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or JsonException) {
            return null;
        }
    }

    static void Save(string path, SessionSnapshot s) => AppStore.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(s, Json));

    static readonly JsonSerializerOptions Json = new(AppStore.Json) {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false, // small, machine read, one per session; indentation is noise
    };
    static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);
}
