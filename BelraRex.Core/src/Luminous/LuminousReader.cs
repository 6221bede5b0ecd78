using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.Luminous;

// Square Enix's Luminous Studio engine (FF XV). Its DirectX 11 shaders are read from two places: the `.sb` entries of the
// `datas/**/*.earc` archives, and the containers carved by signature from the exe, its DLLs and the HairWorks `.bin` files.
// An archive entry is read at its entry size; a carved container at the length it was found with.
public sealed class LuminousReader : IEngineReader
{
    public const string Family = "Luminous";
    // The archive container version this reader is written for.
    public const string Version = "EARC 3.20";
    // The platform the shader maps are recorded under.
    public const string Platform = "PCD3D_SM5";
    public const string Exe = "ffxv_s.exe";
    private const string Datas = "datas";
    // The HairWorks folder, whose `.bin` files are carved along with the exe and DLLs. An install without it reads the exe and DLLs alone.
    private const string HairWorks = "HairWorks";
    private const string Shadergen = @"datas\shader\shadergen\autoexternal.earc";
    private const string Suffix = ".sb";

    //! BelraRex[engines]: "The Luminous archive container a reader was written against — an install past it is not read. Constant."
    public int ReaderVersion(EngineInfo engine) => 2;

    //! BelraRex[engines]: "Detects by the `shader/shadergen` archive's version, then by the exe: an archive of another version, or a missing exe, is reported as an issue."
    public EngineInfo? Detect(Game game)
    {
        uint? archive = Earc.VersionOf(GameFiles.Find(game.InstallDir, Shadergen));
        // Without a readable shadergen archive, the game isn't taken as Luminous at all.
        if (archive is not { } a) return null;
        // An archive version other than 3.20 is not one this container's layout is written against — read nothing from it.
        string? issue = a != Earc.Version ? "an archive version BelraRex doesn't read"
            : !File.Exists(GameFiles.Find(game.InstallDir, Exe)) ? "a Luminous game BelraRex doesn't read" : null;
        // The version packs major and minor into 16 bits each, so 0x30014 formats as "EARC 3.20":
        // 0x30014 >> 16 = 3 and 0x14 = 20.
        return new EngineInfo(Family, $"EARC {a >> 16}.{a & 0xFFFFu}", null, "D3D11", Encrypted: false, issue);
    }

    //! BelraRex[engines]: "Reads every archive's shader entries and every binary's carved containers, parses each distinct one once, and remembers where each was found for `ReadShaders`."
    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        var shaders = new Dictionary<string, ShaderInfo>();
        var locs = new Dictionary<string, Loc>();
        var maps = new List<ShaderMap>();
        var stamp = new StringBuilder();
        int archives = 0, found = 0, otherVersion = 0, unreadable = 0, bad = 0;
        string datas = GameFiles.Find(game.InstallDir, Datas);
        string hair = GameFiles.Find(game.InstallDir, HairWorks);

        // The first file to hold a container keeps its location; each file's map lists the containers that parsed.
        void Add(List<string> map, byte[] c, Loc at)
        {
            string s = Convert.ToHexStringLower(SHA1.HashData(c));
            // A container is parsed only once, however many files hold it. Later holders still
            // list it in their maps if the first parse succeeded.
            if (locs.TryAdd(s, at))                 // first file to hold a container keeps the location
                try { if (ShaderContainer.Parse(c, s, new ResourceCounts(0, 0, 0, 0, 0)) is { } info) shaders[s] = info with { Counts = CarvedReader.Counts(info.Bindings) }; }
                // A container that doesn't parse is counted and left out.
                catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException) { bad++; }
            // The same container can occur twice in one file, so each map is de-duplicated before
            // it is stored.
            if (shaders.ContainsKey(s)) map.Add(s);
        }
        // A file that doesn't read is counted; only the first is reported.
        void Note(string what, Exception x)
        {
            // Every unreadable file raises the count, so the summary still reports all of them.
            if (unreadable++ == 0) log?.Report("warning: " + what + ": " + x.Message);
        }
        // Listed in full before anything is read; a listing that fails part-way keeps what it had.
        List<FileInfo> List(Func<IEnumerable<FileInfo>> files, string what)
        {
            var list = new List<FileInfo>();
            try { foreach (FileInfo file in files()) list.Add(file); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { Note(what, x); }
            return list;
        }

        foreach (FileInfo f in List(() => Archives(datas), Datas))
        {
            ct.ThrowIfCancellationRequested();
            string rel = GameFiles.Rel(game.InstallDir, f.FullName, datas, Datas);
            var map = new List<string>();
            try
            {
                // The stamp is appended before the archive is parsed, so an archive of another
                // version still changes the index hash.
                stamp.Append(ContentStamps.Of(rel, f.FullName));
                using SafeFileHandle h = File.OpenHandle(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                List<Earc.Entry>? entries = Earc.Entries(h, Suffix);
                // A `null` entry list marks an archive of another version. It is counted apart
                // from unreadable files and adds no map.
                if (entries is null) { otherVersion++; continue; }
                archives++;
                foreach (Earc.Entry e in entries)
                {
                    byte[] c = Earc.Read(h, e);
                    // An entry that isn't a valid DXBC container is skipped silently and not
                    // counted as found.
                    if (!Dxbc.Valid(c)) continue;
                    found++;
                    Add(map, c, new Loc(f.FullName, e, e.Offset, e.Size));
                }
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { Note(rel, e); }
            if (map.Count > 0) maps.Add(new ShaderMap(CarvedReader.Sha1Hex(rel), rel, Platform, map.Distinct().ToList(),
                false, default, default, default, default));
        }
        int carved = 0;
        foreach (FileInfo f in List(() => Binaries(game.InstallDir, hair), "the exe and DLLs"))
        {
            ct.ThrowIfCancellationRequested();
            string rel = GameFiles.Rel(game.InstallDir, f.FullName, hair, HairWorks);
            var map = new List<string>();
            try
            {
                stamp.Append(ContentStamps.Of(rel, f.FullName));
                // `carved` counts every container found, duplicates included, so it can exceed the
                // distinct shader count.
                Carve(f.FullName, (at, c) => { carved++; Add(map, c, new Loc(f.FullName, null, at, c.Length)); }, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Note(rel, e); }
            if (map.Count > 0) maps.Add(new ShaderMap(CarvedReader.Sha1Hex(rel), rel, Platform, map.Distinct().ToList(),
                false, default, default, default, default));
        }
        log?.Report($"{archives} archives, {found} shader entries, {carved} containers in the exe and DLLs -> {shaders.Count} shaders ({string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), {maps.Count} maps{(otherVersion > 0 ? $"; {otherVersion} archives of another version left out" : "")}{(unreadable > 0 ? $"; {unreadable} files that don't read left out" : "")}{(bad > 0 ? $", {bad} unparseable" : "")} ({timer.Elapsed.TotalSeconds:F1}s)");
        // The locations are recorded only after this check. After an empty index, `ReadShaders`
        // indexes again and throws the same way.
        if (shaders.Count == 0) throw new InvalidDataException("no DirectX 11 shader in datas");
        located[game.Id] = locs;
        // The index hash covers the stamps in the sorted path order of both listings. Changing
        // either sort order changes the hash even when no file changed.
        return new ShaderIndex(CarvedReader.Sha1Hex(stamp.ToString()), [Platform], shaders, maps);
    }

    // Reads the requested shaders from where the index found them, indexing first if this game hasn't been.
    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        // An index made here reports no progress.
        if (!located.TryGetValue(game.Id, out IReadOnlyDictionary<string, Loc>? locs)) { Index(game, engine, null, ct); locs = located[game.Id]; }
        // Grouped by file and read in file order, so every entry is one sequential pass rather than one seek apiece —
        // and one handle per archive, not one per shader.
        foreach (IGrouping<string, (string Sha1, Loc At)> g in sha1s.Where(locs.ContainsKey).Select(s => (Sha1: s, At: locs[s])).GroupBy(x => x.At.Path))
        {
            SafeFileHandle h;
            // Sharing read, write and delete lets the file be read while another process holds it
            // open.
            try { h = File.OpenHandle(g.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            // The file's gone or refused — moved or deleted after the index was built. Its shaders are simply not among what comes back.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            using (h)
            foreach ((string sha1, Loc at) in g.OrderBy(x => x.At.Offset))
            {
                ct.ThrowIfCancellationRequested();
                byte[] c;
                try
                {
                    if (at.Entry is not null) c = Earc.Read(h, at.Entry);
                    // A carved container has no entry; it reads at the offset and length recorded when carved.
                    else { c = new byte[at.Size]; if (RandomAccess.Read(h, c, at.Offset) != c.Length) continue; }
                }
                // A container that no longer reads is skipped.
                catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { continue; }
                // Only bytes that still hash to what was indexed are handed on.
                if (Convert.ToHexStringLower(SHA1.HashData(c)) == sha1) sink(sha1, c);
            }
        }
    }

    // Every `*.earc` archive under `datas`, in all subfolders, sorted by path.
    private static IEnumerable<FileInfo> Archives(string datas)
    {
        var d = new DirectoryInfo(datas);
        return d.Exists ? GameFiles.EnumerateFiles(d, "*.earc", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
            .OrderBy(f => f.FullName, GameFiles.PathOrder) : [];
    }
    // The exe and every DLL beside it, plus the HairWorks folder's `.bin` files, sorted by path.
    private static IEnumerable<FileInfo> Binaries(string installDir, string hairWorks)
    {
        var o = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        return GameFiles.EnumerateFiles(new DirectoryInfo(installDir), "*.exe", o)
            .Concat(GameFiles.EnumerateFiles(new DirectoryInfo(installDir), "*.dll", o))
            // An install without the HairWorks folder reads no `.bin`s.
            .Concat(new DirectoryInfo(hairWorks).Exists ? GameFiles.EnumerateFiles(new DirectoryInfo(hairWorks), "*.bin", o) : [])
            .OrderBy(f => f.FullName, GameFiles.PathOrder);
    }

    //! BelraRex[engines]: "Reads one file's shader containers by signature — `Carved.Dxbc.Containers` over overlapping windows, so one straddling a boundary is kept and reported once."
    internal void Carve(string path, Action<long, byte[]> found, CancellationToken ct)
    {
        using SafeFileHandle h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long length = RandomAccess.GetLength(h);
        // The buffer is no larger than the file, and the `Math.Min` keeps the cast within int
        // range. An empty file never enters the loop and reports nothing.
        var window = new byte[(int)Math.Min(Window, length)];
        // Windows step by `Window - Overlap`; a container starting in the overlap is left to the next window, which reads it whole.
        for (long at = 0; at < length; at += Window - Overlap)
        {
            ct.ThrowIfCancellationRequested();
            int n = RandomAccess.Read(h, window, at);
            // This is true once the window reaches the end of the file.
            bool eof = at + n >= length;
            // The last window may be short.
            foreach ((int i, byte[] c) in Dxbc.Containers(n == window.Length ? window : window[..n]))
                if (eof || i < Window - Overlap) found(at + i, c);
            // Nothing lies past the end of the file, so a container starting in the overlap is
            // reported here and not left to a window that will never be read.
            if (eof) break;
        }
    }

    // The window and the overlap between consecutive windows that `Carve` reads a file in.
    internal int Window { get; init; } = 32 << 20;
    /// <summary>
    /// `Overlap` must stay below `Window`, or the stride `Window - Overlap` is zero or negative and
    /// `at` never advances. With the defaults the windows start 28 MiB apart. A container at 30 MiB
    /// in the first window is skipped there and reported from the window at 28 MiB, at index 2 MiB.
    /// </summary>
    internal int Overlap { get; init; } = 4 << 20;

    // Per game: the shaders and where each was read from, so `ReadShaders` goes straight to the file.
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    //! BelraRex[engines]: "Where one shader was — the archive file and entry it lives in, or a carved container's file, offset and length."
    public sealed record Loc(string Path, Earc.Entry? Entry, long Offset, int Size);
}
