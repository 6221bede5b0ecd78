/*
 * Trims a work archive down to the pipelines that still need compiling, reports which pipelines
 * were created, and merges inbox archives from a folder into a store. LeaveOut and KeepRayTracing
 * build a keep set with Closure. Write then copies the kept entries to a .tmp beside the archive,
 * and the .tmp is renamed over the original; entries that are not pipelines are always copied.
 * Created reads 20-byte records from failure files and returns the pipeline keys not among them.
 * Import copies each inbox file to a part file, merges it into the store and collects the merged
 * pipeline names.
 */
using System.Text.Json;
using BelraRex.Core.Planning;

namespace BelraRex.Core.Vulkan;

public static partial class VulkanPlan {
  /// <summary>
  /// Pipelines whose Key is not in compiled are the seeds, and Closure adds everything they need,
  /// so a dependency stays even when it was compiled itself. For example, with 10 pipelines where 3
  /// are uncompiled and those 3 need 2 compiled ones, 5 are kept and 5 is returned.
  /// </summary>
  public static long LeaveOut(string workFoz, IReadOnlySet<string> compiled) {
    var pipelines = Pipelines(workFoz);
    var keep = Closure(pipelines, [.. pipelines
      .Where(p => !compiled.Contains(Key(p.Name))).Select(p => p.Name)]);
    var removed = pipelines.Count - keep.Count;
    // When nothing is dropped, the file is left untouched.
    if (removed is 0) return 0;
    var tmp = workFoz + ".tmp";
    try {
      Write(workFoz, tmp, e => !Foz.IsPipeline(e.Tag) || keep.Contains(e.Name));
      File.Move(tmp, workFoz, true);
    } finally {
      // After a successful move the .tmp no longer exists, so this delete has nothing to remove;
      // if Write or Move throws, it removes the partial copy and the original stays as it was.
      File.Delete(tmp);
    }
    return removed;
  }

  /// <summary>
  /// Every pipeline that is neither tagged RayTracing nor flagged RayQuery is passed as compiled,
  /// so LeaveOut keeps only ray tracing and ray query pipelines plus what they need.
  /// </summary>
  public static long KeepRayTracing(string workFoz) =>
    LeaveOut(workFoz, Pipelines(workFoz)
      .Where(p => p.Entry.Tag is not Foz.RayTracing && !p.RayQuery).Select(p => Key(p.Name))
      .ToHashSet(StringComparer.Ordinal));
  /// <summary>
  /// Each failure file that exists is read as back-to-back 20-byte records, hex-encoded the same
  /// way Key is, and a short trailing chunk is ignored. The result is every pipeline key in the
  /// work archive that no failure file lists.
  /// </summary>
  public static HashSet<string> Created(string workFoz, IEnumerable<string> failed) {
    var notCreated = new HashSet<string>(StringComparer.Ordinal);
    foreach (var f in failed.Where(File.Exists))
      foreach (var c in File.ReadAllBytes(f).Chunk(20))
        if (c.Length == 20) notCreated.Add(PsoDb.Hex(c));
    return [.. Foz.List(workFoz)
      .Where(e => Foz.IsPipeline(e.Tag)).Select(e => Key(e.Name))
      .Where(k => !notCreated.Contains(k))];
  }

  // closed over what they link from
  static HashSet<string> Closure(List<VkPipeline> pipelines, HashSet<string> wanted) {
    // ToDictionary throws on a duplicate name, so the list must hold each name only once, which
    // Pipelines ensures through its seen set.
    var byName = pipelines.ToDictionary(p => p.Name, StringComparer.Ordinal);
    var kept = new HashSet<string>(StringComparer.Ordinal);
    // Only wanted names that are in the list seed the walk, and kept.Add returning false stops
    // revisits, so a cycle of needs still ends.
    var todo = new Stack<string>(wanted.Where(byName.ContainsKey));
    while (todo.TryPop(out var name))
      if (kept.Add(name))
        foreach (var n in byName[name].Needs) todo.Push(n);
    return kept;
  }

  /// <summary>
  /// Writes the magic header and then copies each entry that passes keep, in the source's order,
  /// straight from the open source stream; the 1 MiB buffer batches the writes.
  /// </summary>
  static void Write(string from, string to, Func<Foz.Entry, bool> keep) {
    using var source = Foz.OpenShared(from);
    var entries = Foz.List(source);
    using var dst = new BufferedStream(File.Create(to), 1 << 20);
    Foz.WriteMagic(dst);
    foreach (var e in entries.Where(keep))
      Foz.Copy(source, e, dst);
  }

  static void DeleteMerged(FileStream inbox, string path, long merged,
    IProgress<string>? log) {
    File.Delete(path);
  }

  // every pipeline name the folder's caches hold
  public static List<string> Import(string dir, string store,
    IProgress<string>? log = null) {
    var names = new List<string>();
    if (!Directory.Exists(dir)) return names;
    // Inbox files are merged in name order, ignoring case.
    var finished = Directory.EnumerateFiles(dir, InboxPattern)
      .Order(StringComparer.OrdinalIgnoreCase).ToList();
    // Off Windows, when Held reports that the creates CSV in the folder is open elsewhere, every
    // inbox file is read through Foz.OpenShared and is left in place instead of being deleted.
    var awaited = !OperatingSystem.IsWindows()
      && Held(Path.Combine(dir, "belrarex_creates.csv"));
    foreach (var path in finished) {
      FileStream? inbox = null;
      // The same part path is reused for every inbox file and is removed in the finally after each
      // one.
      var part = store + ".inbox.tmp";
      try {
        try {
          // With FileShare.Delete, other openers can only delete the file while it is open here.
          // If this open throws IOException, inbox stays null, the file is read shared and is not
          // deleted afterwards.
          if (!awaited)
            inbox = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete);
        } catch (IOException) { }
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        using var src = inbox ?? Foz.OpenShared(path);
        // A file over Foz.MaxInbox is reported and skipped through the InvalidDataException
        // handler below.
        if (src.Length > Foz.MaxInbox) throw new InvalidDataException("over 4 GB");
        var merged = 0L;
        if (src.Length > 0) {
          using (var tmp = File.Create(part)) {
            src.CopyTo(tmp);
            merged = tmp.Length;
          }
          using var t = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.None);
          // Only the pipeline entries that Merge returns are collected. An empty inbox merges
          // nothing, but it can still be deleted below.
          names.AddRange(Foz.Merge(store, t)
            .Where(e => Foz.IsPipeline(e.Tag)).Select(e => e.Name));
        }
        if (inbox is not null && !SteamPipelineCache.Owned(path))
          DeleteMerged(inbox, path, merged, log);
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException
        or InvalidDataException) {
        // A failing file is reported and the loop goes on with the next one.
        log?.Report("could not import " + path + ": " + e.Message);
      } finally {
        File.Delete(part);
      }
    }
    return names;
  }

  /// <summary>
  /// Returns true only when the file exists but opening it with FileShare.None fails with an IO or
  /// access error. The not-found catch has to stay above the IOException catch, because both
  /// exception types derive from IOException.
  /// </summary>
  internal static bool Held(string path) {
    try {
      using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
      return false;
    } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
      return false;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      return true;
    }
  }
}
