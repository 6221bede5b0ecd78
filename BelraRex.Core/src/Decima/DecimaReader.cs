/*
 * Finds a Decima install's archive folder by the magic its .bin files carry, then carves shader
 * containers out of each archive's readable stream. Each container is keyed by its SHA-1 and
 * located by archive, offset and size. Index pairs a vertex shader with the pixel shader that
 * starts exactly one program gap after it, gives each compute shader a map of its own, and pools
 * every other shader per archive. It stores the locations per game id in `located`. ReadShaders
 * rereads shaders from those locations, running Index first when none are stored, and hands on
 * only bytes whose SHA-1 still matches.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using BelraRex.Core.App;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Nixxes;
using BelraRex.Core.Northlight;
using BelraRex.Core.Unreal;
namespace BelraRex.Core.Decima;
// Shader bytes stay in the archives; the index keeps where each one is.
public sealed class DecimaReader : IEngineReader
{
  public const string Family = "Decima";
  public const string Version = "DX12";
  public const string HorizonZeroDawn = "Horizon Zero Dawn";
  public const string DeathStranding = "Death Stranding";
  /// <summary>
  /// Bytes between the end of a vertex shader container and the start of its pixel shader;
  /// ProgramGapOf picks this or the Death Stranding value.
  /// </summary>
  public const int ProgramGap = 48;
  public const int DeathStrandingProgramGap = 52;

  /// <summary>
  /// Layout tries these in order and the first that qualifies wins, so Packed_DX12 is checked
  /// before data.
  /// </summary>
  private static readonly (string Folder, uint Magic, string Fork)[] Folders =
  [
    ("Packed_DX12", DecimaArchive.Plain, HorizonZeroDawn),
    ("data", DecimaArchive.Encrypted, DeathStranding),
  ];

  private readonly DecimaKeys keys;
  /// <summary>
  /// Game id to SHA-1 to location, filled by Index and read by ReadShaders; each game's entry is
  /// replaced whole, so a reader holding the old dictionary keeps it intact.
  /// </summary>
  private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

  /// <param name="dataDir">The data folder, where Death Stranding's salts are kept per game.</param>
  public DecimaReader(string dataDir) => keys = new DecimaKeys(dataDir);

  /// <summary>
  /// For example, "Death Stranding" gives 52, and any other fork string gives 48.
  /// </summary>
  public static int ProgramGapOf(string fork) => fork == DeathStranding ? DeathStrandingProgramGap : ProgramGap;

  /// <summary>
  /// 16 &lt;&lt; 20 is 16,777,216 bytes: the size of the carving buffer, the slack in each
  /// archive's read budget, and the threshold for an archive counted as unscanned.
  /// </summary>
  internal int Window { get; init; } = 16 << 20;

  // The real data folder and its archives, by what's in them.
  public static (string Fork, List<FileInfo> Bins, int Stray)? Layout(string installDir)
  {
    foreach (var (sub, magic, fork) in Folders)
    {
      var dir = new DirectoryInfo(GameFiles.Find(installDir, sub)); if (!dir.Exists) continue;
      List<FileInfo> all;
      // Sorting by name keeps archive order, and so the index stamp, stable; an I/O or access
      // error skips the folder.
      try { all = GameFiles.EnumerateFiles(dir, "*.bin", new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
      var bins = all.Where(f => DecimaArchive.Magic(f.FullName) == magic).ToList();
      // The Horizon folder qualifies with any .bin in it so Detect can report an unreadable
      // version, while data needs one archive with the right magic; Stray counts the .bin files
      // with another magic.
      if (bins.Count > 0 || (fork == HorizonZeroDawn && all.Count > 0))
        return (fork, bins, all.Count - bins.Count);
    }
    return null;
  }

  public string DetectStamp(Game game, EngineInfo engine) => keys.KeyStamp(game);
  public int ReaderVersion(EngineInfo engine) => 2;

  public EngineInfo Detect(Game game) => Detect(game, out _);

  public EngineInfo Detect(Game game, out string notes)
  {
    notes = "";
    if (Layout(game.InstallDir) is not var (fork, bins, _)) return null;
    // Smallest archives come first, so the open check and key lookup try the cheapest files first.
    var files = bins.OrderBy(f => f.Length).Select(f => f.FullName).ToList();
    if (fork == HorizonZeroDawn)
    {
      if (files.Count == 0) return new(Family, Version, fork, "D3D12", false, "an archive version BelraRex doesn't read");
      string why = "";
      // Any stops at the first archive that opens; why keeps the reason from the last one that
      // failed.
      if (!files.Any(f => { using var a = DecimaArchive.Open(f, null, out why); return a != null; }))
        return new(Family, Version, fork, "D3D12", false, $"its archives don't open ({why})");
      return new(Family, Version, fork, "D3D12", false);
    }
    var salts = keys.Get(game, files, out notes);
    // Without salts the engine info carries true and a note; with them, false and no note.
    return new(Family, Version, fork, "D3D12", salts == null, salts == null ? "encrypted game files (the game's exe doesn't give their salts)" : null);
  }

  public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, CancellationToken ct)
  {
    var sw = System.Diagnostics.Stopwatch.StartNew();
    // Layout runs again here, so files changed since Detect are seen.
    if (Layout(game.InstallDir) is not var (fork, bins, stray))
      throw new InvalidDataException("not a Decima install: scan the game again");
    // Death Stranding with no stored salts throws before any archive is touched.
    var salts = Salts(game, fork);
    var dir = Folders.First(l => l.Fork == fork).Folder;
    try { Codecs.Load(false); }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    { throw new InvalidDataException("the Oodle codec can't be loaded", e); }
    // Local: Index can run again while ReadShaders is still going, which would clear this under it.
    var shaders = new Dictionary<string, ShaderInfo>();
    var locs = new Dictionary<string, Loc>();
    var pairs = new HashSet<(string Vs, string Ps)>();
    var seenIn = new List<(string Archive, HashSet<string> Seen)>();   // the shaders seen in each archive
    var gap = ProgramGapOf(fork);
    int containers = 0, bad = 0, badArchive = 0, unfed = 0, unscanned = 0;
    // Each fork's program gap: a pixel shader this far behind the end of a vertex shader is its pair.
    long programs = 0, lonelyVs = 0; var failures = new Dictionary<string, int>();
    // One buffer serves every archive; the stamp hashes each archive's content stamp in name
    // order, including archives that then fail to open.
    long read = 0; var buf = new byte[Window]; using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
    foreach (var f in bins)
    {
      ct.ThrowIfCancellationRequested();
      var archive = RelArchive(game, f.FullName, dir);
      whole.AppendData(System.Text.Encoding.UTF8.GetBytes(ContentStamps.Of(archive, f.FullName)));
      using var a = DecimaArchive.Open(f.FullName, salts, out var reason);
      // Failed opens are counted per reason for the warning text.
      if (a is null) { failures[reason] = failures.GetValueOrDefault(reason) + 1; continue; }
      // prev holds the end offset, stage and hash of the last parsed container, for pairing with
      // the next one.
      var seen = new HashSet<string>(); (long End, int Stage, string Sha1)? prev = null;
      // The read budget is twice the archive's length plus one window.
      var meter = new NixxesReader.Meter(2L * a.Length + Window);
      try
      {
        NixxesReader.Carve(a.Readable, buf, (at, c) =>
        {
          containers++;
          var sha = Convert.ToHexStringLower(SHA1.HashData(c));
          // The first location of a hash wins and a duplicate is not parsed again, but it still
          // takes part in pairing through the shaders lookup.
          if (locs.TryAdd(sha, new(f.FullName, at, c.Length)))
            try
            {
              if (ShaderContainer.Parse(c, sha, new(0, 0, 0, 0, 0)) is { } parsed) shaders[sha] = parsed with { Counts = CarvedReader.Counts(parsed.Bindings) };
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException) { bad++; }
          // Stage value 1 is what the counters treat as vertex; a VS at 1000 of length 200 ends at
          // 1200, so with gap 48 its PS must start at 1248.
          var follows = shaders.TryGetValue(sha, out var s) && s.Stage == Stage.Pixel && prev is { Stage: 1 } p && p.End + gap == at;
          if (prev is { Stage: 1 } && !follows) lonelyVs++;
          // An unparsed container breaks any pending pair.
          if (s is null) { prev = null; return; }
          if (follows) { programs++; pairs.Add((prev.Value.Sha1, s.Sha1)); }
          seen.Add(s.Sha1);
          prev = (at + c.Length, (int)s.Stage, s.Sha1);
        }, meter, () => false, ct);
        // A budget left below one window counts the archive as stopped early.
        if (meter.Left < Window) unscanned++;
      }
      catch (InvalidDataException) { badArchive++; }
      // A VS that ends the archive has no PS after it.
      if (prev is { Stage: 1 }) lonelyVs++;
      read += meter.Read;
      seenIn.Add((archive, seen));
    }
    // A program: its VS and PS arrive back to back. When too few VS are followed by their PS,
    // the pairing is dropped and all VS and PS are pooled per archive.
    var note = programs < lonelyVs ? $"; warning: only {programs} of {programs + lonelyVs} VS have a PS {gap} bytes later: no programs, VS and PS pooled per archive" : lonelyVs > 0 ? $"; warning: {lonelyVs} VS not followed by a PS {gap} bytes later" : "";
    // For example, 10 programs against 30 lonely VS drops every pair, so all those shaders go to
    // the pools.
    if (programs < lonelyVs) pairs.Clear();
    var more = note + string.Concat(failures.Select(f => $"; warning: {f.Value} archives don't open: {f.Key}")) +
      (stray > 0 ? $"; warning: {stray} .bin files of an unknown archive version skipped" : "") +
      (badArchive > 0 ? $"; warning: {badArchive} archives stop at a chunk that doesn't decompress to its size (the shaders before it are kept)" : "") +
      (unscanned > 0 ? $"; warning: {unscanned} archives hit the read budget, the rest of them not scanned" : "");
    if (shaders.Count == 0) throw new InvalidDataException(fork + ": no shader in its archives" + more);
    var maps = new List<ShaderMap>();
    // The shaders of a program are kept out of the per-archive pools.
    var paired = new HashSet<string>();
    foreach (var (vs, ps) in pairs)
      if (NorthlightReader.Feeds([shaders[vs], shaders[ps]]) != true) unfed++;
      else { paired.Add(vs); paired.Add(ps); maps.Add(new(CarvedReader.Sha1Hex(vs + "," + ps), RelArchive(game, locs[vs].Archive, dir), "D3D12", [vs, ps], true)); }
    // Each compute shader is a program of its own.
    maps.AddRange(shaders.Values.Where(s => s.Stage == Stage.Compute).Select(s => s.Sha1).Select(s => new ShaderMap(CarvedReader.Sha1Hex(s), RelArchive(game, locs[s].Archive, dir), "D3D12", [s], true)));
    var orphans = 0;
    foreach (var (archive, seen) in seenIn)
    {
      // Only parsed shaders reach seen, so the lookup holds; a shader seen in several archives
      // lands in each of their pools.
      var left = seen.Where(h => shaders[h].Stage != Stage.Compute && !paired.Contains(h)).ToList();
      if (left is { Count: > 0 }) { maps.Add(new(CarvedReader.Sha1Hex(archive), archive, "D3D12", left, false)); orphans += left.Count; }
    }
    // Locations are published only after a successful index, so a throw at the empty check keeps
    // the previous entry.
    located[game.Id] = locs;
    log?.Report($"{fork}: {bins.Count} archives ({read / 1e9:F2} GB unpacked): {containers} shader containers, {shaders.Count} shaders ({string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), {pairs.Count - unfed} VS+PS programs, {shaders.Values.Count(s => s.Stage == Stage.Library)} ray tracing libraries, {shaders.Values.Count(s => s.InlineRayTracing)} tracing rays inline{(orphans > 0 ? $"; {orphans} shaders outside a program pooled per archive" : "")}{(unfed > 0 ? $"; warning: {unfed} programs whose VS doesn't feed their PS, pooled instead" : "")}{more}{(bad > 0 ? $"; {bad} unparseable" : "")} ({sw.Elapsed.TotalSeconds:F1}s)");
    return new(Convert.ToHexStringLower(whole.GetHashAndReset()), new[] { "D3D12" }, shaders, maps);
  }

  private static string RelArchive(Game game, string archive, string dir) =>
    GameFiles.Rel(game.InstallDir, archive, Path.GetDirectoryName(archive), dir);

  // Only Death Stranding's archives are encrypted; their salts come from the stored keys.
  private DecimaArchive.Salts Salts(Game game, string fork) => fork == DeathStranding
    ? keys.Stored(game) ?? throw new InvalidDataException("encrypted archives without their salts: scan the game again")
    : null;

  public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
  {
    // When nothing is stored, Index runs without a log, and its exceptions reach the caller.
    if (!located.TryGetValue(game.Id, out var locs)) { Index(game, engine, null, ct); locs = located[game.Id]; }
    // A fork of null is read as Horizon Zero Dawn, so no salts are used.
    var salts = Salts(game, engine.Fork ?? HorizonZeroDawn);
    // Unknown hashes are skipped; grouping opens each archive once.
    foreach (var g in sha1s.Where(locs.ContainsKey).Select(s => (Sha1: s, Loc: locs[s])).GroupBy(x => x.Loc.Archive))
    {
      using var a = DecimaArchive.Open(g.Key, salts);
      if (a == null) continue;
      // Offset order reads each archive front to back.
      foreach (var (sha, loc) in g.OrderBy(x => x.Loc.Offset))
      {
        ct.ThrowIfCancellationRequested();
        // Written as Offset > Length - Size so that Offset + Size can't overflow.
        if (loc.Offset > a.Length - loc.Size) continue;
        var buf = new byte[loc.Size];
        try { a.Read(loc.Offset, buf); } catch (InvalidDataException) { continue; }
        // A hash mismatch, for example from an archive changed since indexing, drops the bytes
        // silently.
        if (Convert.ToHexStringLower(SHA1.HashData(buf)) == sha) sink(sha, buf);
      }
    }
  }

  /// <summary>
  /// Archive is the full path; Offset is into the archive's readable stream and Size is the
  /// container's length.
  /// </summary>
  public sealed record Loc(string Archive, long Offset, int Size);
}
