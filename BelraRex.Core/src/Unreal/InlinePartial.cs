using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.Unreal;

/// <summary>
/// <c>gw.json</c> is only sealed as a valid file at the very end, so a scan that
/// dies — a crash, a kill, power loss — halfway through has to start again from
/// zero. The finished package records are written here as the scan produces them,
/// one line each, and the next run reads them back: anything flushed before the
/// interruption is a package already dealt with, so the walk stops where it had
/// got to and carries on.
/// <para>
/// A line is
/// <c>{"Id","Path","Stamp","Read","Unparsed","Unreadable","Undecoded","Bad",
/// "Maps","Where","Shaders","Wide"}</c>
/// </para>
/// The first line is the cache key on its own, so a file written under a
/// different key is not resumed from. A line with no <c>Wide</c> field reads back
/// with no wide shaders. Lines are JSON ended by a newline, so a file cut off
/// mid-line is read back as ending at the last complete line instead of as
/// corruption.
/// </summary>
internal sealed class InlinePartial : IDisposable
{
    public const string FileName = "inline.partial";

    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public sealed record Map(string Hash, string Library, List<string> Shaders);

    /// <summary>
    /// Where an inlined shader sits: its hash, its format and its offset.
    /// </summary>
    public sealed record At(string Sha1, char Format, int Offset);

    /// <summary>
    /// A shader the wide path saw, with its resource counts and vote.
    /// </summary>
    public sealed record Wide(string Sha1, ResourceCounts Counts, int Vote);

    public sealed record Package(
        string Id, string Path, string? Stamp = null, long Read = 0,
        bool Unparsed = false, bool Unreadable = false, int Undecoded = 0, int Bad = 0,
        List<Map>? Maps = null, List<At>? Where = null,
        List<ShaderInfo>? Shaders = null, List<Wide>? Wide = null);

    private readonly string path;
    private FileStream? file;

    private InlinePartial(string path, FileStream? file) { this.path = path; this.file = file; }

    /// <summary>
    /// Opens the partial for this mod, replays what a previous run left behind,
    /// and leaves the file positioned where the next record is to go — cut back
    /// to the last complete record, or rewritten from nothing when the cache
    /// key moved or there was not enough of a file to say. An open the disk
    /// refuses comes back detached: that run behaves exactly as one with no
    /// cache at all.
    /// </summary>
    public static InlinePartial Open(string path, string key, Action<Package> each)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            FileStream f = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            try
            {
                long end = Load(f, key, each);
                // Dropping the torn tail before writing keeps a new record from being glued onto
                // half a line.
                f.SetLength(end);     // nothing a resume could not replay survives
                f.Position = end;
                // An empty or discarded file gets the key as its first line before any record can
                // follow it.
                if (end == 0) Line(f, Encoding.UTF8.GetBytes(key));
                return new InlinePartial(path, f);
            }
            catch { f.Dispose(); throw; }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new InlinePartial(path, null);
        }
    }

    /// <summary>
    /// Replays the file and returns the offset the last complete record ends at —
    /// zero when there was no matching key to resume from, so the caller's
    /// truncate throws everything else away. A line that does not parse or has
    /// no line ending ends the replay.
    /// </summary>
    private static long Load(FileStream f, string key, Action<Package> each)
    {
        using StreamReader r = new(f, Encoding.UTF8, false, 64 << 10, true);
        // A wrong or missing first line returns zero before any record is replayed, so nothing
        // from a file written under another key reaches the caller.
        if (r.ReadLine() != key) return 0;

        // Byte offsets are counted from the decoded text, because the reader buffers ahead and its
        // position says nothing about line ends. A key "abc" puts the first record at byte 4. This
        // assumes every line ended with a single '\n', the only ending Line writes.
        long end = Encoding.UTF8.GetByteCount(key) + 1;
        for (string? line; (line = r.ReadLine()) is not null;)
        {
            Package? p;
            try { p = JsonSerializer.Deserialize<Package>(line, Json); }
            catch (JsonException) { break; }
            if (p is null) break;

            long after = end + Encoding.UTF8.GetByteCount(line) + 1;
            // ReadLine also returns a final line with no newline, and JSON cut at a point where it
            // still parses would pass as whole. The missing ending byte is what gives it away.
            if (after > f.Length) break;   // no line ending: it was cut short
            // A record is handed to the caller only once its ending is known to be in the file, so
            // everything replayed lies inside the length the file is cut back to.
            each(p);
            end = after;
        }
        return end;
    }

    private static void Line(FileStream f, byte[] bytes)
    {
        f.Write(bytes);
        f.WriteByte((byte)'\n');
        f.Flush();
    }

    public void Add(Package p)
    {
        // A detached or failed partial drops records silently, and the scan goes on without a
        // cache.
        if (file is null) return;
        // Serializing outside the lock keeps concurrent callers from queuing behind each other for
        // the JSON work.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(p, Json);
        lock (this)
        {
            // The second check inside the lock covers a Close from another thread after the first
            // check.
            try { if (file is not null) Line(file, bytes); }
            catch (IOException) { Close(); }   // the file stops at the last complete line
        }
    }

    /// <summary>The whole index has been written: the partial is not a cache any more.</summary>
    public void Done()
    {
        Close();
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void Close()
    {
        lock (this) { file?.Dispose(); file = null; }
    }

    public void Dispose() => Close();
}
