/*
 * Builds the work directory that a compile reads. It writes a work archive holding the planned
 * pipelines and what they reference, a validated archive listing shader module hashes, and
 * skipped.txt with the count of planned names that could not be served. The Recording overload
 * uses the recording's sources when it has any; otherwise it filters the single database with
 * Closure. The sources overload indexes entries by name and hash, follows references from the
 * planned names with References, marks as broken any entry with a handle that cannot be resolved
 * and everything that reaches it, and keeps the rest. Every output goes through WriteNew.
 */
using System.Text;
using System.Text.Json;
using BelraRex.Core.Planning;

namespace BelraRex.Core.Vulkan;

public static partial class VulkanPlan {
  public static void Materialize(Plan plan, Recording recording, string workDir) {
    var sources = recording.VulkanSources;
    if (sources is not null) {
      // The count that this overload returns is discarded here.
      _ = Materialize(plan, sources, workDir);
      return;
    }
    Directory.CreateDirectory(workDir);
    // Plan records carrying this class's Tag hold pipeline names as ASCII.
    var wanted = PlanFile.Read(plan.FilePath).Item2.Where(r => r.Tag == Tag)
      .Select(r => Encoding.ASCII.GetString(r.Payload)).ToHashSet(StringComparer.Ordinal);
    var all = Pipelines(recording.DbPath);
    var keep = Closure(all, wanted);
    Write(recording.DbPath, Path.Combine(workDir, WorkFile), e => !Foz.IsPipeline(e.Tag) || keep.Contains(e.Name));
    // Every shader module in the database is listed as validated, not only those the kept
    // pipelines use.
    var modules = Foz.List(recording.DbPath).Where(e => e.Tag == Foz.ShaderModule).Select(e => e.Hash).ToList();
    WriteNew(Path.Combine(workDir, ValidatedFile), w => {
      Foz.WriteMagic(w);
      foreach (var h in modules)
        Foz.AppendName(w, Foz.ShaderModule, h);
    });
    // Once the names the database holds are removed, wanted counts what the plan asked for but the
    // database lacks; the second number written is always 0.
    wanted.ExceptWith(all.Select(p => p.Name));
    File.WriteAllText(Path.Combine(workDir, "skipped.txt"), $"{wanted.Count} 0");
  }

  // only what has not been compiled is served
  public static long Materialize(Plan plan, IReadOnlyList<FozSource> sources, string workDir,
    IProgress<string>? log = null, IReadOnlySet<string>? compiled = null) {
    var outFoz = Path.Combine(workDir, WorkFile);
    var outValidated = Path.Combine(workDir, ValidatedFile);
    var skippedFile = Path.Combine(workDir, "skipped.txt");
    // Refuses before anything is written if any output path lies in or links into Steam's folders.
    foreach (var target in new[] { outFoz, outValidated, skippedFile })
      if (target is not null && SteamPipelineCache.Owned(target))
        throw new InvalidOperationException($"{workDir} is or links into Steam's folders, which BelraRex never writes");
    Directory.CreateDirectory(workDir);
    var wanted = PlanFile.Read(plan.FilePath).Item2
      .Where(r => r.Tag == Tag).Select(r => Encoding.ASCII.GetString(r.Payload))
      .ToHashSet(StringComparer.Ordinal);
    var archives = OpenAll(sources, log);
    try {
      // The first archive in source order wins a name. byHash keeps a list for each hash because
      // several names can share one hash.
      var byName = new Dictionary<string, (Archive, Foz.Entry)>(StringComparer.Ordinal);
      var byHash = new Dictionary<ulong, List<string>>();
      foreach (var a in archives)
        foreach (var e in a.Entries.Where(e => e.Tag is not (Foz.ApplicationInfo or Foz.BlobLink or Foz.BucketInfo))) {
          if (byName.TryAdd(e.Name, (a, e)))
            (byHash.TryGetValue(e.Hash, out var l) ? l : byHash[e.Hash] = []).Add(e.Name);
        }
      var refs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
      var reaches = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      var broken = new HashSet<string>(StringComparer.Ordinal);
      // Starts from the planned names that were found. refs doubles as the visited set, and
      // reaches records the reverse edges, from each referenced name back to the entries that
      // reference it.
      var walk = new Stack<string>(wanted.Where(byName.ContainsKey));
      while (walk.TryPop(out var name)) {
        if (refs.ContainsKey(name)) continue;
        var (owner, entry) = byName[name];
        var (found, missing) = References(owner.File, entry, byHash);
        refs[name] = found;
        // a handle that is not in the sources is a parent that cannot be built
        if (missing) broken.Add(name);
        foreach (var r in found) {
          (reaches.TryGetValue(r, out var l) ? l : reaches[r] = []).Add(name);
          walk.Push(r);
        }
      }
      // Brokenness spreads upward through reaches. For example, if a layout references a missing
      // handle, the layout is broken, then every entry whose walk reached that layout is broken,
      // and so on upward.
      var doomed = new Stack<string>(broken);
      while (doomed.TryPop(out var lost))
        foreach (var up in reaches.GetValueOrDefault(lost) ?? [])
          if (broken.Add(up)) doomed.Push(up);
      var keep = new HashSet<string>(StringComparer.Ordinal);
      // The seeds are planned names that were visited and are not broken. Their closure cannot
      // contain a broken entry, because anything that reaches a broken entry is broken itself.
      var todo = new Stack<string>(wanted.Where(n => refs.ContainsKey(n) && !broken.Contains(n)));
      while (todo.TryPop(out var name))
        if (keep.Add(name))
          foreach (var r in refs[name]) todo.Push(r);
      // what is handed over: what the worker has not compiled yet, with what it needs
      var written = keep;
      // With a compiled set, the seeds are only the kept pipelines whose Key is not compiled, plus
      // what they reference. For example, if A and B share layout L and B is compiled, written
      // holds A, L and A's other references, but not B.
      if (compiled is not null) {
        written = new HashSet<string>(StringComparer.Ordinal);
        todo = new Stack<string>(keep.Where(n =>
          Foz.IsPipeline(byName[n].Item2.Tag) && !compiled.Contains(Key(n))));
        while (todo.TryPop(out var name))
          if (written.Add(name))
            foreach (var r in refs[name]) todo.Push(r);
      }
      WriteNew(outFoz, dst => {
        Foz.WriteMagic(dst);
        // The first application-info entry across all archives is copied ahead of the kept
        // entries.
        var appInfo = archives.SelectMany(a => a.Entries.Where(e => e.Tag is not (Foz.ShaderModule or Foz.BlobLink or Foz.BucketInfo))
            .Select(e => (a, e))).FirstOrDefault(x => x.e.Tag == Foz.ApplicationInfo);
        if (appInfo.a is not null) Foz.Copy(appInfo.a.File, appInfo.e, dst);
        foreach (var a in archives)
          foreach (var e in a.Entries)
            if (written.Contains(e.Name) && ReferenceEquals(byName[e.Name].Item1, a))
              Foz.Copy(a.File, e, dst);
      });
      // Modules are taken from keep, not from written, so the validated list also covers modules
      // of pipelines already compiled.
      var modules = keep.Select(n => byName[n]).Where(x => x.Item2.Tag == Foz.ShaderModule).ToList();
      WriteNew(outValidated,
        w => {
          Foz.WriteMagic(w);
          // Only modules whose owning source is marked Trusted are listed.
          foreach (var m in modules.Where(m => m.Item1.Source.Trusted))
            Foz.AppendName(w, Foz.ShaderModule, m.Item2.Hash);
        });
      // The return value is the number of kept pipelines that were left out because they are
      // already compiled; it is 0 without a compiled set.
      var wasted = compiled is null ? 0
        : keep.Count(n => Foz.IsPipeline(byName[n].Item2.Tag))
          - written.Count(n => Foz.IsPipeline(byName[n].Item2.Tag));
      // Counts planned names that were not kept, whether they were missing from every source or
      // broken.
      WriteNew(skippedFile, w => w.Write(Encoding.ASCII.GetBytes($"{wanted.Count(n => !keep.Contains(n))} 0")));
      return wasted;
    } finally {
      foreach (var a in archives) a.Dispose();
    }
  }

  // staged beside the destination, then renamed over it
  static void WriteNew(string path, Action<Stream> write) {
    // The dot-prefixed, GUID-named temporary sits in the same folder, so concurrent writers don't
    // clash and the move replaces the target in one step. CreateNew never reuses an existing file.
    // The finally removes the temporary when the write or the move throws.
    var tmp = Path.Combine(Path.GetDirectoryName(path)!,
      $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
    try {
      using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
        write(f);
      File.Move(tmp, path, overwrite: true);
    } finally {
      File.Delete(tmp);
    }
  }
}
