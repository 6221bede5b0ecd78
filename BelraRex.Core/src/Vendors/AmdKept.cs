using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Games;
using BelraRex.Core.Warming;

namespace BelraRex.Core.Vendors;

/// <summary>
/// Hard links to the entries of AMD's shader cache (<c>dxc\</c>), kept in a folder of the
/// tool's own together with a record of what each link pointed at, so they can be put back
/// into the cache later. The folder has to be on the same volume as the cache, since a hard
/// link cannot cross volumes.
/// </summary>
public sealed class AmdKept(string dxcDir, string keptDir)
{
    public const string StateFile = "kept.json";

    private const int AccessDenied = 5;

    private const uint WriteAttributes = 0x100;
    private const uint ShareAll = 7;
    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileTime(SafeFileHandle h, nint creation, ref long lastAccess, nint lastWrite);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string newName, string existing, nint security);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    /// <summary>Whether <paramref name="dxcDir"/> and the folder can be used: both real
    /// folders, neither reached through a link, and both resolving onto one volume.</summary>
    public static bool Usable(string dxcDir, string keptRoot)
    {
        if (!Directory.Exists(dxcDir) || Redirected(dxcDir))
        {
            return false;
        }

        var a = GameFiles.FinalPath(dxcDir);
        if (a == null || Redirected(keptRoot))
        {
            return false;
        }

        // Created first, because the final path can only be resolved for a folder that exists.
        Directory.CreateDirectory(keptRoot);
        var b = GameFiles.FinalPath(keptRoot);

        // Compared after resolving, because either path may really lie on another drive. The check
        // is case-insensitive, as Windows drive roots are.
        return b != null && string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
    }

    public string Dir => keptDir;

    /// <summary>
    /// Link every cache entry whose key is wanted into the folder, drop the links whose key
    /// no longer is, and record the outcome. An unfinished drop is finished first; if it
    /// still cannot be, the record is returned as it stood.
    /// </summary>
    public State Keep(IEnumerable<string> names, IReadOnlySet<string> keys, string? driver)
    {
        var s = Read();
        // A drop left unfinished must end before new links are made; otherwise new links would mix
        // with a record marked as dropping.
        if (s.Dropping && !Drop())
        {
            return s;
        }

        if (s.Dropping)
        {
            // After a finished drop the old record no longer describes the folder, so its fields
            // start fresh.
            s = new State();
        }

        if (Redirected(keptDir))
        {
            throw new IOException($"{keptDir} is reached through a link");
        }

        Directory.CreateDirectory(keptDir);

        // A link whose key is no longer wanted goes; one that cannot be deleted is counted
        // as unkept, and whatever holds it is named.
        var links = Mine(s);
        var n = 0;
        string? lockHolder = null;
        // Collected with ToList first, since links is changed while the loop runs. The key is
        // asked with the same flag as in Named, so every name in links has one.
        foreach (var name in links.Keys.Where(n => !keys.Contains(AmdAppCache.Key(n, true)!)).ToList())
        {
            if (TryDelete(Path.Combine(keptDir, name)))
            {
                links.Remove(name);
            }
            else
            {
                n++;
                lockHolder ??= Holder(Path.Combine(keptDir, name));
            }
        }

        // Every entry the cache still holds whose key is wanted.
        var denied = 0;
        foreach (var name in names.Where(n => Named(n) && keys.Contains(AmdAppCache.Key(n, true)!)))
        {
            var src = Path.Combine(dxcDir, name);
            var dst = Path.Combine(keptDir, name);
            var want = Id(src);
            if (want == null)
            {
                // If the entry could not be read at all, nothing can be linked: a new link to
                // a file that could not be read would be no truer.
                var blocked = Marshal.GetLastPInvokeError() == AccessDenied;
                if (File.Exists(src))
                {
                    if (blocked)
                    {
                        denied++;
                    }
                    else
                    {
                        n++;
                    }
                }

                continue;
            }

            var got = Id(dst);
            // A file at the destination that the record does not claim, or one that has no
            // identity yet exists, belongs to something else: it is left alone and counted as
            // unkept rather than overwritten.
            if ((got != null && !links.ContainsKey(name)) || (got == null && File.Exists(dst)))
            {
                n++;
                continue;
            }

            // Ids match when the link already points at the same entry, so nothing is relinked.
            if (got == want)
            {
                continue;
            }

            // The old link must go before a new one is made, because CreateHardLinkW fails when
            // the new name already exists.
            var cleared = got == null || TryDelete(dst);
            if (cleared && CreateHardLinkW(dst, src, 0))
            {
                links[name] = want;
            }
            else if (cleared && Marshal.GetLastPInvokeError() == AccessDenied)
            {
                // The system refused to make the link: counted as denied, not as unkept.
                if (got != null)
                {
                    links.Remove(name);
                }

                denied++;
            }
            else
            {
                // Not linked: a link still in the way stays recorded, one that is gone is
                // forgotten, and whatever holds the file is named.
                var kept = got != null && File.Exists(dst);

                if (got != null && !kept)
                {
                    links.Remove(name);
                }

                n++;
                lockHolder ??= Holder(kept ? dst : src);
            }
        }

        // A recorded link whose file is still there but cannot be read keeps its recorded id.
        foreach (var (name, id) in s.Links ?? [])
        {
            if (!links.ContainsKey(name) && Named(name) && File.Exists(Path.Combine(keptDir, name))
                && Id(Path.Combine(keptDir, name)) == null)
            {
                links[name] = id;
            }
        }

        // Driver falls back to the recorded one when none is given. Unkept and Denied are counted
        // again on every run rather than added to.
        var updated = s with {Unkept = n, HeldBy = lockHolder, Driver = driver ?? s.Driver, Links = links, Denied = denied};
        Write(updated);
        return updated;
    }

    /// <summary>
    /// Offer each recorded link of ours back to the cache folder, as a new link. Returns how
    /// many made it. A name something else already holds in the cache is not counted as put
    /// back.
    /// </summary>
    public int PutBack(Func<string, bool> ours, bool late, DateTimeOffset now)
    {
        var n = 0;
        foreach (var name in Mine(Read()).Keys)
        {
            if (!ours(AmdAppCache.Key(name, true)!))
            {
                continue;
            }

            var src = Path.Combine(keptDir, name);
            var dst = Path.Combine(dxcDir, name);
            // An existing name in the cache is never replaced, whatever its content.
            if (!File.Exists(dst) && CreateHardLinkW(dst, src, 0))
            {
                n++;
            }

            // Restamped even when nothing needed putting back: the listing ranks what was
            // used recently first.
            Touch(src, now);
        }

        if (n > 0)
        {
            // Read again rather than reusing the earlier state, so only these two fields change.
            Write(Read() with {PutBackAt = now, Late = late});
        }

        return n;
    }

    /// <summary>What our links come to, and how much of it no longer matches what the cache
    /// holds under the same name.</summary>
    public (long Bytes, long UnMatched) Size()
    {
        long total = 0, unmatched = 0;
        foreach (var (name, id) in Mine(Read()))
        {
            var info = new FileInfo(Path.Combine(keptDir, name));
            if (!info.Exists)
            {
                continue;
            }

            total += info.Length;

            // An entry missing from the cache has a null id, so its full length counts as
            // unmatched.
            if (Id(Path.Combine(dxcDir, name)) != id)
            {
                unmatched += info.Length;
            }
        }

        return (total, unmatched);
    }

    /// <summary>The id recorded for this cache entry's link, or null.</summary>
    public string? KeptId(string name) => Mine(Read()).GetValueOrDefault(name);

    public bool Any => Mine(Read()).Count > 0;

    public State Read()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State()
                : new State();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt record counts as an empty one, so nothing is taken as ours.
            return new State();
        }
    }

    /// <summary>
    /// Drain what of ours the folder still holds. Entries that are still there afterwards
    /// stay recorded, with the drop marked as under way, and the folder is removed if it is
    /// empty. Returns whether nothing was left.
    /// </summary>
    public bool Drop()
    {
        if (!Directory.Exists(keptDir) || Redirected(keptDir))
        {
            return true;
        }

        var s = Read();
        foreach (var name in Owned(s).Keys)
        {
            // Only owned files, whose id still matches, are deleted. A file in the folder that
            // differs from its record is left in place.
            TryDelete(Path.Combine(keptDir, name));
        }

        // Whatever survives the deletes stays recorded, even if its id differs, so a later Drop
        // can try it again.
        var kept = (s.Links ?? new Dictionary<string, string>()).Where(l => Named(l.Key)
            && File.Exists(Path.Combine(keptDir, l.Key))).ToDictionary(l => l.Key, l => l.Value, StringComparer.OrdinalIgnoreCase);
        if (kept.Count == 0)
        {
            // Removed before the folder, since Directory.Delete only succeeds on an empty folder.
            TryDelete(StatePath);
        }
        else
        {
            // Dropping makes Mine report nothing, so no other call treats these leftovers as live
            // links.
            Write(s with {Links = kept, Dropping = true});
        }

        try
        {
            Directory.Delete(keptDir);
        }
        catch (IOException)
        {
            // Not empty, or still in use: left for a later run.
        }

        return kept.Count == 0;
    }

    private string StatePath => Path.Combine(keptDir, StateFile);

    public sealed record State(
        DateTimeOffset? PutBackAt = null,
        bool Late = false,
        int Unkept = 0,
        string? HeldBy = null,
        string? Driver = null,
        Dictionary<string, string>? Links = null,
        bool Dropping = false,
        int Denied = 0);

    /// <summary>A bare file name ending in <c>.parc</c> that the cache gives a key for.</summary>
    private static bool Named(string name) => name == Path.GetFileName(name)
        && name.EndsWith(".parc", StringComparison.OrdinalIgnoreCase)
        && AmdAppCache.Key(name, true) != null;

    /// <summary>
    /// The links this copy claims: none while a drop is under way, otherwise the owned ones.
    /// </summary>
    private Dictionary<string, string> Mine(State s) => s.Dropping
        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        : Owned(s);

    /// <summary>
    /// Recorded links whose file in the folder still has the recorded id. None if the folder
    /// is missing, reached through a link, or has no record.
    /// </summary>
    private Dictionary<string, string> Owned(State s) => !Directory.Exists(keptDir) || Redirected(keptDir) || s.Links == null
        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        : s.Links.Where(l => Named(l.Key) && Id(Path.Combine(keptDir, l.Key)) == l.Value)
            .ToDictionary(l => l.Key, l => l.Value, StringComparer.OrdinalIgnoreCase);

    private void Write(State s)
    {
        var path = StatePath;
        var tmp = path + ".tmp";
        // A stale temp file from an earlier failed write would make CreateNew throw.
        File.Delete(tmp);

        using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
        {
            JsonSerializer.Serialize(stream, s);
        }

        // The new record is written in full before it replaces the old one, so a crash leaves
        // either the old or the new record, never half of one.
        File.Move(tmp, path, overwrite: true);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Whether the folder, or any folder above it, is a link (a reparse point).</summary>
    private static bool Redirected(string dir)
    {
        // Walks every parent up to the root. A link anywhere above would send the hard links to
        // another place or volume.
        for (var d = new DirectoryInfo(Path.GetFullPath(dir)); d != null; d = d.Parent)
        {
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The identity of an entry, as hex, or null when it has none.</summary>
    public static string? Id(string path) => GameFiles.Identity(path) is { Id: { } hash }
        ? Convert.ToHexString(hash) : null;

    /// <summary>The name of the process that has <paramref name="path"/> open, with the
    /// Radeon overlay called by that name; null if none is found.</summary>
    private static string? Holder(string path)
    {
        var pids = AppCacheFiles.ProcessesUsing(path);
        // Only the first listed process that matches is named, even when several hold the file.
        var name = ProcessTree.Snapshot().FirstOrDefault(p => pids.Contains((nuint)p.Pid)).Name;
        if (name == null)
        {
            return null;
        }

        return name.Equals("AMDRSSrcExt.exe", StringComparison.OrdinalIgnoreCase)
            ? "the Radeon overlay"
            : name;
    }

    /// <summary>
    /// Mark a kept entry as just used: its last-access time is set to <paramref name="now"/>.
    /// </summary>
    private static void Touch(string path, DateTimeOffset now)
    {
        // Only write-attributes access is asked for, shared every way, so other readers of the
        // cache are not blocked.
        using var handle = CreateFileW(path, WriteAttributes, ShareAll, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid)
        {
            return;
        }

        // ToFileTimeUtc gives 100-nanosecond ticks since 1601, the unit that SetFileTime expects.
        var time = now.UtcDateTime.ToFileTimeUtc();
        // Zero for the creation and last-write pointers leaves those times as they are; only the
        // last-access time changes.
        SetFileTime(handle, 0, ref time, 0);
    }
}
