/*
 * Plans Vulkan pipeline compiles from Foz archives. It checks whether a recording or Steam's
 * caches can yield a plan. It parses each pipeline entry's JSON for the pipelines it links to, its
 * library and descriptor heap flags, and whether any shader module it names uses ray queries, then
 * picks the pipelines for a plan within the vendor's cache budget. Sources become Archive objects
 * through OpenAll or One, are read by Pipelines and are disposed by the caller in a finally. For a
 * source with an app set, only the pipelines a blob link ties to one of those apps are read.
 */
using System.Text;
using System.Text.Json;
using BelraRex.Core.Planning;

namespace BelraRex.Core.Vulkan;

public static partial class VulkanPlan {
  public const string RecordingFile = "recording.foz";
  public const string WorkFile = "belrarex.foz";
  public const string ValidatedFile = "belrarex_validated.foz";
  public const string InboxPattern = "belrarex.*.foz";
  public const string Platform = "vulkan";
  public const char Tag = 'V';
  public const string ExeNameKey = "exe-name";
  public const string AppNameKey = "app-name";
  public const string ContentKey = "content";
  public const string DeviceKey = "device";
  public const string DeviceVariable = "BELRAREX_REPLAY_DEVICE";
  public const string DeviceNeeded =
    "turn on recording and start the game once, so the compile uses its Vulkan device";
  public const string StartOnce =
    "start it once from Steam, then it can compile from Steam's shader download";

  /// <summary>
  /// These bits are tested in a pipeline's own flags and in chained structures whose sType equals
  /// Flags2SType.
  /// </summary>
  const ulong LibraryBit = 1UL << 11, DescriptorHeapBit = 1UL << 36;
  const long Flags2SType = 1000470005;
  const uint RayQueryKhr = 4472, RayQueryProvisional = 4471;

  /// <summary>
  /// A device string that is not exactly three comma-separated parts comes back unchanged, and
  /// VK_EXT_pipeline_creation_cache_control is added once. In the limits, a '53:' item with more
  /// than three characters after the colon gets its fourth one set to 1, so '53:abcdef' becomes
  /// '53:abc1ef'. Otherwise a '1000297000:' item that has a value gets its first character set to
  /// 1; if neither item is present, '1000297000:1' is appended.
  /// </summary>
  public static string UnderSteamLayer(string device) {
    var parts = device.Split(',');
    if (parts is not [var exts, var features, var limits])
      return device;
    var ext = exts.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    if (!ext.Contains("VK_EXT_pipeline_creation_cache_control"))
      ext.Add("VK_EXT_pipeline_creation_cache_control");
    var low = limits.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    var cache = low.FindIndex(s => s.StartsWith("53:", StringComparison.Ordinal)
      && s.Length > "53:".Length + 3);
    if (cache >= 0)
      low[cache] = low[cache][..("53:".Length + 3)] + "1" + low[cache][("53:".Length + 4)..];
    else if ((cache = low.FindIndex(s => s.StartsWith("1000297000:", StringComparison.Ordinal)
      && s.Length > "1000297000:".Length)) >= 0)
      low[cache] = "1000297000:1" + low[cache][("1000297000:".Length + 1)..];
    else
      low.Add("1000297000:1");
    return $"{string.Join(' ', ext)},{features},{string.Join(' ', low)}";
  }

  // where the driver keeps its cache under Steam, relative to its root
  public static (string Variable, string[] RelativeDir)? SteamCache(GpuVendor vendor) =>
    vendor switch {
      GpuVendor.Amd when OperatingSystem.IsWindows() =>
        ("AMD_VK_PIPELINE_CACHE_PATH", ["AMDv1"]),
      GpuVendor.Nvidia => ("__GL_SHADER_DISK_CACHE_PATH", ["nvidiav1", "GLCache"]),
      _ => null,
    };

  // where that cache is when Steam was left to use it directly
  public static string? DefaultCache(GpuVendor vendor) =>
    vendor switch {
      GpuVendor.Amd => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "AMD", "VkCache"),
      GpuVendor.Nvidia => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "GLCache"),
      _ => null,
    };

  /// <summary>
  /// Looks up the vendor's Steam cache variable in env, ignoring case, and returns its value only
  /// when it is non-empty. A vendor without a variable, a null env or a missing key gives null; a
  /// missing key yields a default pair whose Value is null.
  /// </summary>
  public static string? CachePath(IReadOnlyDictionary<string, string>? env,
    GpuVendor vendor) =>
    SteamCache(vendor) is (var name, _) && name is not null
      ? env?.FirstOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
          .Value is { Length: > 0 } path ? path : null
      : null;

  public static bool IsVulkan(EngineInfo e) =>
    e.GraphicsApi.StartsWith("Vulkan", StringComparison.Ordinal);

  /// <summary>
  /// Plan records hold the pipeline name as ASCII under Tag, and Key is that record's key, against
  /// which the compiled sets and Created's results are matched.
  /// </summary>
  public static PsoDb.Rec Item(string name) => new(Tag, Encoding.ASCII.GetBytes(name));
  public static string Key(string name) => Item(name).Key;

  /// <summary>
  /// Tries non-community sources in Origin order and takes the first one with a pipeline for its
  /// apps; without sources, the recording's own database counts if it has any pipeline. A found
  /// origin makes the plan Ready with a message naming that origin; otherwise a recording is
  /// needed, with the start-once hint when only Steam's download is present.
  /// </summary>
  public static PlanCheck Check(Recording? recording) {
    var all = recording?.VulkanSources;
    var origin = all is not null
      ? all.Where(s => s.Origin is not FozOrigin.Community).OrderBy(s => s.Origin)
        .FirstOrDefault(HasPipeline)?.Origin
      : recording is not null && File.Exists(recording.DbPath) && HasPipeline(recording.DbPath)
        ? FozOrigin.Ours : null;
    if (origin is { } o)
      return new PlanCheck(Readiness.Ready,
        o == FozOrigin.SteamLocal ? "planned from Steam's shader cache of your play"
        : o == FozOrigin.SteamDownload ? "planned from Steam's shader download"
        : "planned from a recording");
    return DownloadOnly(recording)
      ? new PlanCheck(Readiness.NeedsRecording, StartOnce)
      : new PlanCheck(Readiness.NeedsRecording, "turn on recording and play for about 5 minutes");
  }

  // Steam carries the download and no local play: the source identifies a
  // game right away, though start it once for a cache to compile from
  static bool DownloadOnly(Recording? recording) {
    var all = recording?.VulkanSources;
    return all is not null
      && all.Any(s => s is { Origin: FozOrigin.SteamDownload, Apps: not null })
      && !all.Any(s => s.Origin is FozOrigin.SteamLocal);
  }

  /// <summary>
  /// Without an app set, any pipeline entry counts; with one, only a blob link whose target tag is
  /// a pipeline and whose app is in the set. A file that cannot be read counts as having none.
  /// </summary>
  static bool HasPipeline(FozSource s) {
    try {
      using var f = SteamPipelineCache.Open(s.Path);
      return Foz.First(f, e => s.Apps is not { } apps
        ? Foz.IsPipeline(e.Tag)
        : e.Tag == Foz.BlobLink && Link(f, e) is (var app, var tag, _)
          && Foz.IsPipeline(tag) && apps.Contains(app)) is not null;
    } catch (Exception e) when (e is IOException or InvalidDataException
      or UnauthorizedAccessException) { return false; }
  }

  static bool HasPipeline(string foz) {
    try {
      return Foz.List(foz).Any(e => Foz.IsPipeline(e.Tag));
    } catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
    return false;
  }

  /// <summary>
  /// Opens a single archive as our own source, so no app filter applies, and closes it once it has
  /// been parsed.
  /// </summary>
  public static List<VkPipeline> Pipelines(string foz) {
    using var file = Foz.OpenShared(foz);
    return Pipelines([new Archive(new FozSource(foz, FozOrigin.Ours), file, Foz.List(file))]);
  }

  public static List<VkPipeline> Pipelines(IReadOnlyList<FozSource> sources,
    IProgress<string>? log = null) {
    var archives = OpenAll(sources, log);
    try { return Pipelines(archives); }
    finally {
      foreach (var a in archives) a.Dispose();
    }
  }

  /// <summary>
  /// Indexes shader modules by hash, with the first archive winning. It also gathers, for each
  /// pipeline tag, the 16-digit lowercase hex of every pipeline hash across all archives, which
  /// Parse uses to tell a link to another pipeline from any other hex string.
  /// </summary>
  static List<VkPipeline> Pipelines(List<Archive> archives) {
    var modules = new Dictionary<ulong, (Archive Archive, Foz.Entry Entry)>();
    var kind = new Dictionary<int, HashSet<string>>();
    foreach (var a in archives)
      foreach (var e in a.Entries) {
        if (e.Tag == Foz.ShaderModule) modules.TryAdd(e.Hash, (a, e));
        else if (Foz.IsPipeline(e.Tag))
          (kind.TryGetValue(e.Tag, out var k) ? k : kind[e.Tag] = []).Add($"{e.Hash:x16}");
      }
    // does a module it names use ray queries
    var rayQuery = new Dictionary<ulong, bool>();
    // Answers once per module hash and caches the result. A string that is not 16 lowercase hex
    // digits, or that names no known module, gives false, and a module that fails to decode counts
    // as not using ray queries.
    bool RayShader(string hex) {
      if (!Hex16(hex, out var hash) || !modules.TryGetValue(hash, out var m))
        return false;
      if (rayQuery.TryGetValue(hash, out var known)) return known;
      try { known = UsesRayQuery(Foz.Payload(m.Archive.File, m.Entry)); }
      catch (Exception e) when (e is InvalidDataException or JsonException or FormatException
        or ArgumentException or KeyNotFoundException or InvalidOperationException) { known = false; }
      return rayQuery[hash] = known;
    }
    var seen = new HashSet<string>();
    var list = new List<VkPipeline>();
    foreach (var a in archives) {
      // a pipeline kept in more than one source is kept once
      var linked = a.Source.Apps is { } apps ? Linked(a, apps) : null;
      foreach (var e in a.Entries.Where(e => Foz.IsPipeline(e.Tag)
        && (linked?.Contains((e.Tag, e.Hash)) ?? true)))
        if (seen.Add(e.Name))
          list.Add(Parse(a.File, e, kind[e.Tag], RayShader) with {
            Origin = a.Source.Origin
          });
    }
    return list;
  }

  /// <summary>
  /// Finds each top-level object that has a property named by the entry's own hash and walks that
  /// create info. A 16-digit string equal to another known pipeline hash of the same tag becomes a
  /// need, kept in first-seen order without repeats, and every 16-digit string is offered to
  /// rayQuery. A payload that fails to parse gives a pipeline with no needs and no flags.
  /// </summary>
  static VkPipeline Parse(Stream f, Foz.Entry e,
    HashSet<string> kind, Func<string, bool> rayQuery) {
    // Returns null unless flags is a number that fits a ulong.
    ulong? Flags(JsonElement o) =>
      !o.TryGetProperty("flags", out var v) || v.ValueKind != JsonValueKind.Number
      || !v.TryGetUInt64(out var raw) ? null : raw;
    var needs = new List<string>();
    var needed = new HashSet<string>(StringComparer.Ordinal);
    var rq = false;
    var heap = false;
    var library = false;
    void Walk(JsonElement v) {
      switch (v.ValueKind) {
      case JsonValueKind.Object:
        if (v.TryGetProperty("sType", out var t) && t.ValueKind == JsonValueKind.Number
          && t.TryGetInt64(out var st) && st == Flags2SType
          && Flags(v) is { } flags) {
          library |= (flags & LibraryBit) != 0;
          heap |= (flags & DescriptorHeapBit) != 0;
        }
        foreach (var p in v.EnumerateObject())
          Walk(p.Value);
        break;
      case JsonValueKind.Array:
        foreach (var item in v.EnumerateArray()) Walk(item);
        break;
      case JsonValueKind.String: {
        var hex = v.GetString();
        if (hex is { Length: 16 }) {
          // Skipping the entry's own hash keeps a pipeline from needing itself, and Foz.Name
          // builds the need in the same form as entry names.
          if (hex != $"{e.Hash:x16}" && kind.Contains(hex)) {
            var name = Foz.Name(e.Tag, Convert.ToUInt64(hex, 16));
            if (needed.Add(name)) needs.Add(name);
          }
          rq |= rayQuery(hex);
        }
        break;
      }
      }
    }
    try {
      using var doc = JsonDocument.Parse(Foz.Payload(f, e));
      if (doc.RootElement.ValueKind == JsonValueKind.Object)
        foreach (var outer in doc.RootElement.EnumerateObject())
          if (outer.Value.ValueKind == JsonValueKind.Object
            && outer.Value.TryGetProperty($"{e.Hash:x16}", out var mine)) {
            // Each outer object holding this hash starts library from its own flags, and chained
            // Flags2SType structures walked below can still set it; heap comes only from those
            // chained structures.
            library = false;
            if (Flags(mine) is { } own)
              library = (own & LibraryBit) != 0;
            Walk(mine);
          }
    }
    catch (Exception exception) when (exception is InvalidDataException or JsonException
      or InvalidOperationException) { }
    return new VkPipeline(e, library, rq, needs) { DescriptorHeap = heap };
  }

  /// <summary>
  /// Accepts exactly 16 lowercase hex digits and rejects uppercase, even though TryParse alone
  /// would take it; hash is 0 on failure.
  /// </summary>
  static bool Hex16(string s, out ulong hash) {
    hash = 0;
    return s.Length == 16 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
      && ulong.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier, null, out hash);
  }

  /// <summary>
  /// The payload is JSON up to the first zero byte, optionally followed by varint-packed words that
  /// varintOffset points into, counted from the byte after the zero. Each module's code is rebuilt
  /// as 32-bit words and scanned after the five-word SPIR-V header, with the high 16 bits of a word
  /// as its word count and the low 16 as its opcode. The scan returns true at the first opcode 17
  /// whose operand is RayQueryKhr or RayQueryProvisional, and stops a module at opcode 14 or a zero
  /// count.
  /// </summary>
  internal static bool UsesRayQuery(byte[] payload) {
    var end = Array.IndexOf(payload, (byte)0);
    using var doc = JsonDocument.Parse(payload.AsMemory(0, end < 0 ? payload.Length : end));
    foreach (var p in doc.RootElement.GetProperty("shaderModules").EnumerateObject()) {
      var m = p.Value;
      var size = m.GetProperty("codeSize").GetInt64();
      // codeSize is in bytes, and a word count above the payload's length is rejected before the
      // array is allocated.
      if (size < 0 || size / 4 > payload.Length)
        throw new InvalidDataException("a code size past the payload");
      var words = new uint[size / 4];
      if (m.TryGetProperty("varintOffset", out var vo)) {
        if (end < 0 || !Varint(payload.AsSpan(end + 1 + vo.GetInt32(),
          m.GetProperty("varintSize").GetInt32()), words))
          throw new InvalidDataException("bad varint SPIR-V");
      } else
        Buffer.BlockCopy(Convert.FromBase64String(m.GetProperty("code").GetString()!),
          0, words, 0, words.Length * 4);
      for (var i = 5; i < words.Length;) {
        var (count, op) = ((int)(words[i] >> 16), words[i] & 0xFFFF);
        if (count is 0 || op == 14) break;
        if (op == 17 && i + 1 < words.Length
          && words[i + 1] is RayQueryKhr or RayQueryProvisional)
          return true;
        i += count;
      }
    }
    return false;
  }

  /// <summary>
  /// Each word is built from 7-bit groups, lowest first, while the high bit is set; for example,
  /// bytes E5 8E 26 give 0x65 + (0x0E &lt;&lt; 7) + (0x26 &lt;&lt; 14) = 624485. It fails when a
  /// word needs more than five bytes, when the bytes run out, or when any bytes are left over.
  /// </summary>
  static bool Varint(ReadOnlySpan<byte> b, uint[] words) {
    var i = 0;
    for (var w = 0; w < words.Length; w++) {
      uint value = 0;
      for (var shift = 0; ; shift += 7) {
        if (i >= b.Length || shift >= 32) return false;
        value |= (uint)(b[i] & 0x7F) << shift;
        if ((b[i++] & 0x80) == 0) break;
      }
      words[w] = value;
    }
    return i == b.Length;
  }

  /// <summary>
  /// Opens the recording's sources, or its single database, selects the pipelines and writes
  /// plan.bin with one record per kept name. The archives are disposed even if selecting or writing
  /// throws.
  /// </summary>
  public static Plan Build(Game game, Recording recording, VendorCaps caps,
    string outDir, bool rayTracing,
    string indexHash = "da39a3ee5e6b4b0d3255bfef95601890afd80709") {
    var archives = recording.VulkanSources is { } s ? OpenAll(s) : One(recording.DbPath);
    try {
      var all = Pipelines(archives);
      var (kept, stats) = Select(all, Needs(archives, all), caps, rayTracing);
      var plan = new Plan(game.Id, indexHash, Platform, caps.Profile, stats,
        Path.Combine(outDir, "plan.bin"));
      PlanFile.Write(plan, kept.Select(p => Item(p.Name)));
      return plan;
    } finally {
      foreach (var a in archives) a.Dispose();
    }
  }

  /// <summary>
  /// Runs the same selection as Build without writing a plan and returns the kept names.
  /// </summary>
  public static (List<string> Names, PlanStats Stats) Select(
    IReadOnlyList<FozSource> sources, VendorCaps caps, bool rayTracing) {
    var archives = OpenAll(sources);
    try {
      var all = Pipelines(archives);
      var (kept, stats) = Select(all, Needs(archives, all), caps, rayTracing);
      return (kept.Select(p => p.Name).ToList(), stats);
    } finally {
      foreach (var a in archives) a.Dispose();
    }
  }

  static (List<VkPipeline> Kept, PlanStats Stats) Select(
    List<VkPipeline> all, Func<string, IReadOnlyList<string>?> needs, VendorCaps caps,
    bool rayTracing) {
    // Ray tracing pipelines are dropped unless rayTracing is set. When caps are keyed by app name,
    // descriptor heap pipelines are also removed and counted, and skipped includes both kinds.
    var kept = all.Where(p => rayTracing || p.Entry.Tag != Foz.RayTracing).ToList();
    var heaps = caps.VulkanKey == AppNameKey
      ? kept.RemoveAll(p => p.DescriptorHeap) : 0;
    var total = all.Where(p => p.Entry.Tag == Foz.RayTracing).ToList();
    var skipped = all.Count - kept.Count;
    long? overLimit = null;
    if (caps.VulkanCacheCap is { } cap) {
      // The budget room is cap / 24576 names, dependencies included, so a cap of 245760 allows 10;
      // overLimit is the number of pipelines that did not fit.
      var planned = WithinBudget(kept, needs, cap / 24576L);
      overLimit = kept.Count - planned.Count;
      kept = planned;
    }
    var stats = new PlanStats(kept.Count, 0, 0, 0, false, 0, 0, 0, 0, 0, 0, 0, total.Count, 0,
      all.Count, skipped, 0, total.Count, all.Count(p => p.RayQuery),
      null, null, null, 0, 0, overLimit,
      KeptHeaps: heaps,
      FromDownload: kept.Count(p => p.Origin == FozOrigin.SteamDownload),
      FromCommunity: kept.Count(p => p.Origin == FozOrigin.Community) is > 0
        and var community ? community : null);
    return (kept, stats);
  }

  /// <summary>
  /// Greedy in list order: it counts each pipeline's dependency closure not yet kept and takes the
  /// pipeline only if the running total stays within room, and a pipeline that does not fit does
  /// not stop later ones. For example, with room 3, A needing L, and B needing L and M: A takes {A,
  /// L}, then B would add {B, M} for 4 and is passed over. An unknown name counts only itself.
  /// </summary>
  static List<VkPipeline> WithinBudget(List<VkPipeline> planned,
    Func<string, IReadOnlyList<string>?> needs, long room) {
    var kept = new HashSet<string>(StringComparer.Ordinal);
    var chosen = new List<VkPipeline>();
    foreach (var pipeline in planned) {
      var whole = new HashSet<string>(StringComparer.Ordinal);
      var todo = new Stack<string>([pipeline.Name]);
      while (todo.TryPop(out var name)) {
        if (kept.Contains(name)) continue;
        if (!whole.Add(name)) continue;
        foreach (var n in needs(name) ?? [])
          todo.Push(n);
      }
      if (kept.Count + whole.Count <= room) {
        kept.UnionWith(whole);
        chosen.Add(pipeline);
      }
    }
    return chosen;
  }

  /// <summary>
  /// Listed pipelines answer from their parsed needs. Other pipeline entries in the archives, such
  /// as those filtered out by app links or duplicates, are parsed on first use with ray query
  /// checks off and cached, and unknown names give null.
  /// </summary>
  static Func<string, IReadOnlyList<string>?> Needs(List<Archive> archives, List<VkPipeline> listed) {
    var known = listed.ToDictionary(p => p.Name, p => p.Needs, StringComparer.Ordinal);
    var byName = new Dictionary<string, (Archive, Foz.Entry)>(StringComparer.Ordinal);
    var kinds = new Dictionary<int, HashSet<string>>();
    foreach (var a in archives)
      foreach (var e in a.Entries.Where(e => Foz.IsPipeline(e.Tag))) {
        byName.TryAdd(e.Name, (a, e));
        (kinds.TryGetValue(e.Tag, out var k) ? k : kinds[e.Tag] = []).Add($"{e.Hash:x16}");
      }
    return name => {
      if (!known.TryGetValue(name, out var needs)) {
        if (!byName.TryGetValue(name, out var pair)) return null;
        known[name] = needs = Parse(pair.Item1.File, pair.Item2, kinds[pair.Item2.Tag], _ => false).Needs;
      }
      return needs;
    };
  }

  // only binds them — the payloads stay on disk until their turn comes
  static List<Archive> One(string foz) {
    // If listing fails, the stream is closed before rethrowing, since no Archive owns it yet.
    var f = Foz.OpenShared(foz);
    try {
      return [new Archive(new FozSource(foz, FozOrigin.Ours), f, Foz.List(f))];
    } catch {
      f.Dispose();
      throw;
    }
  }

  /// <summary>
  /// A source that cannot be opened or listed is reported and left out, so the result can be
  /// shorter than sources, or empty. The caller owns the returned archives and must dispose them.
  /// </summary>
  static List<Archive> OpenAll(IReadOnlyList<FozSource> sources, IProgress<string>? log = null) {
    var archives = new List<Archive>();
    foreach (var s in sources) {
      FileStream? f = null;
      try {
        f = SteamPipelineCache.Open(s.Path);
        archives.Add(new Archive(s, f, Foz.List(f)));
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException
        or InvalidDataException) {
        f?.Dispose();
        log?.Report(s.Path + " can't be read: " + e.Message);
      }
    }
    return archives;
  }

  static HashSet<(int Tag, ulong Hash)> Linked(Archive a, IReadOnlySet<ulong> apps) {
    var kept = new HashSet<(int, ulong)>();
    foreach (var e in a.Entries.Where(e => e.Tag == Foz.BlobLink)) {
      // Collects the (tag, hash) targets of blob links whose tag is a pipeline and whose app is in
      // apps.
      var link = Link(a.File, e);
      if (link is (var app, var tag, var hash) && Foz.IsPipeline(tag) && apps.Contains(app))
        kept.Add((tag, hash));
    }
    return kept;
  }

  /// <summary>
  /// Needs link.application and link.hash as 16 lowercase hex digits and link.tag as an int; any
  /// other shape or a parse error gives null.
  /// </summary>
  static (ulong App, int Tag, ulong Hash)? Link(Stream f, Foz.Entry e) {
    try {
      using var doc = JsonDocument.Parse(Foz.Payload(f, e));
      return doc.RootElement is
        { ValueKind: JsonValueKind.Object } o
        && o.TryGetProperty("link", out var link) && link.ValueKind is JsonValueKind.Object
        && link.TryGetProperty("application", out var app) && app.ValueKind is JsonValueKind.String
        && Hex16(app.GetString()!, out var appHash)
        && link.TryGetProperty("tag", out var tag) && tag.TryGetInt32(out var tagValue)
        && link.TryGetProperty("hash", out var hash) && hash.ValueKind is JsonValueKind.String
        && Hex16(hash.GetString()!, out var hashValue)
          ? (appHash, tagValue, hashValue)
          : null;
    } catch (Exception exception) when (exception is InvalidDataException or JsonException
      or InvalidOperationException) {
      return null;
    }
  }

  static HashSet<string> PipelineHandles() => new(StringComparer.Ordinal) {
    "layout", "renderPass", "basePipelineHandle", "module", "libraries",
  };

  /// <summary>
  /// Lists, per tag, the property names whose values are handles; tags not listed have no
  /// references. Each pipeline tag gets its own set from PipelineHandles.
  /// </summary>
  static readonly Dictionary<int, HashSet<string>> HandleFields = new() {
    [2] = new(StringComparer.Ordinal) { "immutableSamplers" },
    [3] = new(StringComparer.Ordinal) { "setLayouts" },
    [6] = PipelineHandles(), [7] = PipelineHandles(), [9] = PipelineHandles(),
  };

  /// <summary>
  /// Walks the whole payload, but on a handle field it reads the value, or each array item, as a
  /// hash instead of descending. A zero hash or the entry's own hash is ignored. A hash that
  /// matches entries adds every name with that hash; otherwise DanglingHandle is set. An unparsable
  /// payload yields no references and no dangling flag.
  /// </summary>
  static (HashSet<string> Names, bool DanglingHandle) References(
    Stream f, Foz.Entry e, Dictionary<ulong, List<string>> byHash) {
    var names = new HashSet<string>(StringComparer.Ordinal);
    var missing = false;
    if (!HandleFields.TryGetValue(e.Tag, out var fields))
      return (names, missing);
    void Handle(JsonElement v) {
      if (v.ValueKind != JsonValueKind.String || !Hex16(v.GetString()!, out var h)
        || h == 0 || h == e.Hash) return;
      if (byHash.TryGetValue(h, out var named))
        names.UnionWith(named);
      else
        missing = true;
    }
    void Walk(JsonElement v) {
      switch (v.ValueKind) {
      case JsonValueKind.Array:
        foreach (var item in v.EnumerateArray()) Walk(item);
        break;
      case JsonValueKind.Object:
        foreach (var p in v.EnumerateObject()) {
          if (!fields.Contains(p.Name))
            Walk(p.Value);
          else if (p.Value.ValueKind == JsonValueKind.Array)
            foreach (var h in p.Value.EnumerateArray()) Handle(h);
          else
            Handle(p.Value);
        }
        break;
      }
    }
    try {
      using var doc = JsonDocument.Parse(Foz.Payload(f, e));
      Walk(doc.RootElement);
    } catch (Exception exception) when (exception is InvalidDataException
      or JsonException) { }
    return (names, missing);
  }

  /// <summary>
  /// Owns the stream: disposing the archive closes it, and Entries are read through that same
  /// stream.
  /// </summary>
  sealed class Archive(FozSource source, FileStream file, List<Foz.Entry> entries)
    : IDisposable {
    public FozSource Source => source;
    public FileStream File => file;
    public List<Foz.Entry> Entries => entries;
    public void Dispose() => file.Dispose();
  }

}
