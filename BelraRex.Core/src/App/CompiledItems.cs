using BelraRex.Core.Carved;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.PsoDb;

namespace BelraRex.Core.App;

/// <summary>Items that already compiled, withheld from record and replay.</summary>
public static class CompiledItems {
  /// <summary>The file in the directory the database is.</summary>
  public const string File = "compiled.keys";

  static ReadOnlySpan<byte> Magic => "SCSKCMP1"u8;

  /// <summary>The tags of items a pipeline keys stands for.</summary>
  static bool IsItem(char tag) =>
      tag is 'C' or 'G' or 'P' or 'S' || PsoDb.IsStateObject(tag) || IsD3D11(tag);

  /// <summary>Whether <paramref name="tag"/> is a D3D11 pipeline's.</summary>
  static bool IsD3D11(char tag) => tag is '1' or '2' or '3';

  /// <summary>The name a compile error is reported under, last as it stands.</summary>
  static Dictionary<string, string> LastNv(IEnumerable<PsoDb.Rec> records) {
    Dictionary<string, string> names = [];
    foreach (PsoDb.Rec nv in records)
      if (nv.Tag == 'N' && nv.Payload.Length == 36)
        names[PsoDb.NvState.Parse(nv).Target] = nv.Key;
    return names;
  }

  /// <summary>The keys of items a pipeline compiles in <paramref
  /// name="dbs"/>' recordings, compared as the hash by which they are
  /// known in a play rather than a record's own. Items the attempts in
  /// <paramref name="failed"/> did not create are left out.
  /// <paramref name="from"/> and <paramref name="to"/> bound the items
  /// by their position: the recorded items first, in the order they
  /// first turn up, then the plans, then the D3D11 pipelines. With
  /// <paramref name="psosOnly"/>, state objects and D3D11 pipelines are
  /// left out; D3D11 pipelines count only with <paramref
  /// name="d3d11"/>.</summary>
  public static HashSet<string> Created(IReadOnlyList<string> dbs,
      IEnumerable<string> failed, long from = 0, long to = long.MaxValue,
      bool psosOnly = false, bool d3d11 = false) {
    // A failed-attempt file is a run of 20-byte hashes; a trailing fragment shorter than 20 bytes
    // is ignored.
    HashSet<string> notCreated =
        new(failed.Where(System.IO.File.Exists).SelectMany(path =>
            System.IO.File.ReadAllBytes(path).Chunk(20).Where(c => c.Length == 20))
            .Select(Convert.ToHexStringLower),
            StringComparer.Ordinal);
    List<string> live = [.. dbs.Where(System.IO.File.Exists)];
    var nv = LastNv(live.SelectMany(db => Read(db).Where(r => r.Tag == 'N')));
    List<(string Key, long Item, char Form)> items = [];
    var recordings = new HashSet<string>(StringComparer.Ordinal);
    long device = 0, plans = 0;
    foreach (PsoDb.Rec r in live.SelectMany(db =>
        Read(db).TakeWhile(r => r.Tag != '\0').Where(r => r.Tag != 'B'))) {
      switch (r.Tag) {
        case 'D': case 'N': case 'W': break;
        default: {
          if (IsD3D11(r.Tag)) {
            // D3D11 pipelines advance their counter even when excluded, so the positions of the
            // ones kept stay the same whatever the flags.
            if (d3d11 && !psosOnly) items.Add((r.Key, device, '1'));
            device++;
            break;
          }
          if (r.Tag == 'P') {
            items.Add((r.Key, plans, 'P'));
            plans++;
            break;
          }
          // A key seen before is skipped, so a recorded item's position is where it first turns
          // up, and keys of non-item tags still take a position.
          if (!recordings.Add(r.Key) || !IsItem(r.Tag)) break;
          if (psosOnly && PsoDb.IsStateObject(r.Tag)) break;
          items.Add((r.Key, recordings.Count - 1, 'G'));
          break;
        }
      }
    }
    // Positions are global across three groups: recorded items from zero, plans after all
    // recordings, D3D11 pipelines after both. With 10 recordings and 3 plans, plan 2 is at 12 and
    // D3D11 pipeline 0 at 13.
    return items.Where(x => {
      long n = x.Form switch {
        '1' => recordings.Count + plans,
        'P' => recordings.Count,
        _ => 0,
      };
      long n2 = x.Item + n;
      return n2 >= from && n2 < to && !notCreated.Contains(x.Key);
    }).Select(x =>
        nv.GetValueOrDefault(x.Key, x.Key))
    .ToHashSet(StringComparer.Ordinal);
  }

  /// <summary>The keys in a file made by <see cref="Bytes"/>, or null if
  /// it is absent or not made by one.</summary>
  public static HashSet<string>? Load(string path) {
    try {
      byte[] b = System.IO.File.ReadAllBytes(path);
      // The body after the magic must be a whole number of 20-byte keys, otherwise the file is
      // treated as not made by Bytes.
      if (b.Length < Magic.Length || !b.AsSpan(0, Magic.Length).SequenceEqual(Magic) ||
          (b.Length - Magic.Length) % 20 != 0) return null;
      return b[Magic.Length..].Chunk(20).Select(Convert.ToHexStringLower).ToHashSet();
    } catch (Exception x) when (x is IOException or UnauthorizedAccessException)
      { return null; }
  }

  /// <summary>The file a list of keys is: a magic then the keys.</summary>
  public static byte[] Bytes(IEnumerable<string> keys) {
    using MemoryStream b = new();
    b.Write(Magic);
    // Keys are sorted ordinally so the same set always gives the same bytes; each key must be hex.
    foreach (string k in keys.Order(StringComparer.Ordinal)) b.Write(Convert.FromHexString(k));
    return b.ToArray();
  }

  /// <summary>Rewrites <paramref name="dbs"/> without the items whose
  /// keys, as the play knows them, are in <paramref name="compiled"/>,
  /// and without what only those items needed. Every compiled item is
  /// added to <paramref name="held"/>; those whose records <paramref
  /// name="again"/> lists are kept, and added to <paramref
  /// name="redone"/>. Returns how many items were left out, zero if
  /// none, or null for a failed rewrite.</summary>
  public static long? LeaveOut(IReadOnlyList<string> dbs, IReadOnlySet<string> compiled,
      ISet<string>? held = null, IReadOnlySet<string>? again = null,
      ISet<string>? redone = null, IProgress<string>? log = null,
      Func<string, long?>? freeBytes = null) =>
      LeaveOut(dbs, Compiled(compiled, held, again, redone), log, freeBytes);

  static Func<PsoDb.Rec, string, bool> Compiled(IReadOnlySet<string> compiled,
      ISet<string>? held, IReadOnlySet<string>? again, ISet<string>? redone) =>
      (r, key) => {
        bool del = compiled.Contains(key);
        if (del) held?.Add(key);
        // A compiled item that must be redone is still counted as held but kept in the database.
        if (del && (again?.Contains(r.Key) ?? false)) {
          redone?.Add(key);
          return false;
        }
        return del;
      };

  /// <summary>What <see cref="LeaveOut(IReadOnlyList{string}, IReadOnlySet{string},
  /// ISet{string}?, IReadOnlySet{string}?, ISet{string}?, IProgress{string}?,
  /// Func{string, long?}?)"/> would leave out of <paramref name="records"/>:
  /// the keys, and how many items.</summary>
  internal static (HashSet<string> Dropped, long Entries) LeftOut(
      IReadOnlyList<Rec> records, IReadOnlySet<string> compiled,
      ISet<string>? held, IReadOnlySet<string>? again,
      ISet<string>? redone) =>
      Dropped(records, records, Compiled(compiled, held, again, redone));

  /// <summary>How many items a plan in <paramref name="planFile"/>, with
  /// the recording <paramref name="recording"/> before it, would
  /// reproduce whose key the GPU cache already compiled (<paramref
  /// name="compiled"/>), and how many of those <paramref name="again"/>
  /// lists. An item counts if it is planned or every blob it refers to is
  /// known, from the records or through <paramref name="has"/>; a state
  /// object only once every item it depends on did. Null for a plan
  /// holding a region this does not reproduce.</summary>
  public static (int Left, int Again)? WouldHold(IEnumerable<PsoDb.Rec> recording,
      string planFile, IReadOnlySet<string> compiled, IReadOnlySet<string> again,
      Func<string, bool> has) {
    var plan = Planner.PlanBody(planFile).Select(r => r.Tag == 'M'
        ? MiddlewarePacks.Unwrap(r).Item3 : r).ToList();
    // Plans holding H or Y records are not reproduced here, so no estimate is given for them.
    if (plan.Any(r => r.Tag is 'H' or 'Y')) return null;
    HashSet<string> blobs = [];
    List<PsoDb.Rec> items = [];
    foreach (PsoDb.Rec r in recording.Concat(plan)) {
      if (r.Tag == 'B') blobs.Add(Hex(r.Payload.AsSpan(0, 20)));
      else items.Add(r);
    }
    blobs.UnionWith(Rehydrate.References(items).Where(has));
    // A record is reproducible only if every blob it refers to is in the recording, the plan, or
    // reported present by has.
    bool Reproducible(PsoDb.Rec r) => Rehydrate.References([r]).IsSubsetOf(blobs);
    HashSet<string> planned = items.Where(r => r.Tag == 'P' && Reproducible(r)).Select(
        r => PsoDb.ParseItem(r.Payload).Item1).ToHashSet(StringComparer.Ordinal), pipes =
        new(StringComparer.Ordinal), held = new(StringComparer.Ordinal),
        done = new(StringComparer.Ordinal);
    Dictionary<string, string> names = LastNv(items);
    foreach (PsoDb.Rec r in items.Where(r => IsItem(r.Tag))) {
      string key = r.Key;
      // A state object counts only after all its dependencies were counted earlier in the
      // sequence, so its dependencies must come before it.
      if (!(planned.Contains(key) || Reproducible(r)) || PsoDb.IsStateObject(r.Tag) &&
          PsoDb.ParseStateObject(r).Depends.Any(d => !done.Contains(d))) continue;
      done.Add(key);
      string x = names.GetValueOrDefault(key, key);
      if (!compiled.Contains(x)) continue;
      pipes.Add(x);
      // Again is checked against the record's own key while the result sets use the play's name.
      if (again.Contains(key)) held.Add(x);
    }
    return (pipes.Count, held.Count);
  }

  /// <summary>Rewrites <paramref name="dbs"/> keeping only what uses
  /// inline ray tracing: state objects, and the pipelines and plans one
  /// of whose shaders does, or whose plan lacks a stage the recorded
  /// pipeline traces in. Returns how many items were left out, zero if
  /// none, or null for a failed rewrite.</summary>
  public static long? KeepRayTracing(IReadOnlyList<string> dbs, IProgress<string>? log = null) {
    List<string> live = [.. dbs.Where(System.IO.File.Exists)];
    HashSet<string> rayQuery = new(StringComparer.Ordinal);
    foreach (PsoDb.Rec r in live.SelectMany(db => Read(db).Where(r => r.Tag == 'B'))) {
      if (r.Payload.Length > 20 && Dxbc.InlineRayTracing(r.Payload.AsSpan(20)))
        rayQuery.Add(Hex(r.Payload.AsSpan(0, 20)));
    }
    var traced = new Dictionary<string, List<int>>(StringComparer.Ordinal);
    foreach (PsoDb.Rec r in live.SelectMany(db => Read(db).Where(
        r => r.Tag is 'C' or 'G' or 'S'))) {
      try {
        // A pipeline records the stages whose shader blob uses inline ray tracing; a pipeline that
        // fails to parse is simply not traced.
        var stages = PsoDb.Parse(r).Stages.Where(s => rayQuery.Contains(s.Value))
            .Select(s => s.Key).ToList();
        if (stages is { Count: > 0 }) traced[r.Key] = stages;
      } catch (Exception e) when (e is InvalidDataException or ArgumentException
          or KeyNotFoundException or IndexOutOfRangeException) { }
    }

    return LeaveOut(dbs, (r, _) => !RayTracing(r), log);

    bool RayTracing(Rec r) {
    if (PsoDb.IsStateObject(r.Tag)) return true;
    if (r.Tag != 'P') return traced.ContainsKey(r.Key);
    try {
      (string id, _, var stages) = PsoDb.ParseItem(r.Payload);
      // A plan is kept if one of its shaders traces, or if it omits a stage in which the recorded
      // pipeline it refers to traces.
      return stages.Values.Any(rayQuery.Contains) || traced.TryGetValue(id, out var extra) &&
          extra.Any(s => !stages.ContainsKey(s));
    } catch (Exception e) when (e is ArgumentException or
        IndexOutOfRangeException or OverflowException) { return true; }
    }
  }

  /// <summary>Rewrites <paramref name="dbs"/> without the items
  /// <paramref name="drop"/> picks, given each record and the key the
  /// engine knows its item by. Returns how many items were left out,
  /// zero if none, or null for a failed rewrite: free space is asked of
  /// each database's disk before its copy is written, and a failed
  /// rewrite deletes its copies and replaces nothing.</summary>
  static long? LeaveOut(IReadOnlyList<string> dbs, Func<PsoDb.Rec, string, bool> drop,
      IProgress<string>? log, Func<string, long?>? freeBytes = null) {
    List<string> live = [.. dbs.Where(System.IO.File.Exists)];
    var (victims, records) = Dropped(
        live.SelectMany(db => Read(db).Where(r => r.Tag == 'N')),
        live.SelectMany(db => Read(db)), drop);
    // With nothing to leave out, no database is rewritten.
    if (victims.Count == 0) return 0;
    List<string> temps = [];
    try {
      try {
        foreach (string db in live) {
          // The copy needs the file's size plus a margin of the larger of 1 GiB and a tenth of the
          // file, so a 20 GiB database asks for 22 GiB free and a 4 GiB one for 5 GiB.
          long n = new FileInfo(db).Length, n2 = n + Math.Max(1L << 30, n / 10);
          if ((freeBytes ?? D3DSCache.FreeBytes)(db) is { } free && free < n2) {
            log?.Report(FormattableString.Invariant($"{Path.GetFileName(db)}: no room to leave out what was compiled, {n2 >> 20:N0} MB needed and {free >> 20:N0} MB free: every pipeline is replayed"));
            return null;
          }
          temps.Add(db + ".tmp");
          using var o = new BufferedStream(System.IO.File.Create(temps[^1]), 1 << 20);
          foreach (PsoDb.Rec r in Read(db))
            if (!IsItem(r.Tag) || !victims.Contains(r.Key)) Write(o, r.Tag, r.Payload);
        }
      } catch (IOException e) when (IoErrors.DiskFull(e)) {
        log?.Report(
            $"{Path.GetFileName(temps[^1])}: no room to leave out what was compiled ({e.Message}): every pipeline is replayed");
        return null;
      }

      // Every copy is written before any original is replaced, so a disk-full failure partway
      // leaves all databases as they were.
      for (int i = 0; i < live.Count; i++) System.IO.File.Move(temps[i], live[i], overwrite: true);
      return records;
    } finally {
      // After a successful move the temp path no longer exists, so this only clears copies a
      // failed or early-returned rewrite left behind.
      foreach (string temp in temps) System.IO.File.Delete(temp);
    }
  }

  /// <summary>The keys a rewrite from <paramref name="drop"/> leaves out,
  /// and how many items of <paramref name="records"/> are left out with
  /// them. Going from the last item back, an item <paramref
  /// name="drop"/> picks is left out unless an item after it that stays
  /// needs it (<see cref="Needs"/>); an item that stays keeps what it
  /// needs. <paramref name="drop"/> is given an item's record and the
  /// key the engine knows it by, named in <paramref
  /// name="nvRecords"/>.</summary>
  static (HashSet<string> Dropped, long Entries) Dropped(
      IEnumerable<PsoDb.Rec> nvRecords, IEnumerable<PsoDb.Rec> records,
      Func<PsoDb.Rec, string, bool> drop) {
    List<(string Key, bool Gone, List<string> Needs)> items = [];
    Dictionary<string, string> names = LastNv(nvRecords);
    foreach (PsoDb.Rec r in records) {
      if (!IsItem(r.Tag)) continue;
      var needs = Needs(r);
      bool gone = drop(r, names.GetValueOrDefault(r.Key, r.Key));
      // An item whose needs could not be read is never marked gone, so an unreadable record always
      // survives the rewrite.
      items.Add((r.Key, needs is not null && gone, needs ?? []));
    }

    HashSet<string> held = new(StringComparer.Ordinal), dropped = new(StringComparer.Ordinal);
    // Walking back from the last item lets a later item that stays protect what it needs before
    // the earlier item is judged; a forward walk would drop a dependency before its dependent was
    // seen.
    for (int i = items.Count - 1; i >= 0; i--) {
      if (items[i].Gone && !held.Contains(items[i].Key)) dropped.Add(items[i].Key);
      else held.UnionWith(items[i].Needs);
    }

    // Entries counts every record whose key was dropped, so duplicates of a key are each counted.
    return (dropped, items.Count(x => dropped.Contains(x.Key)));
  }

  /// <summary>The items a record needs, or null if it could not be read,
  /// which keeps the record.</summary>
  static List<string>? Needs(PsoDb.Rec r) {
    try {
      return r.Tag == 'P' ? [PsoDb.ParseItem(r.Payload).Item1] :
          PsoDb.IsStateObject(r.Tag) ? PsoDb.ParseStateObject(r).Depends : [];
    } catch (Exception e) when (e is InvalidDataException or ArgumentException
        or IndexOutOfRangeException or OverflowException) { return null; }
  }
}
