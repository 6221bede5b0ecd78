namespace BelraRex.Core.CryEngine;
public sealed record CryBatch(Dictionary<string, HashSet<ulong>> ByKind, long Created, long Failed, bool Clean = true)
{
    public HashSet<ulong> Keys
    {
        // Codes found under more than one kind appear once in the set.
        get { HashSet<ulong> keys = []; foreach (ulong c in ByKind.Values.SelectMany(k => k)) keys.Add(c); return keys; }
    }
    /// <summary>
    /// Created may exceed items. With items 0, a clean batch with no failures counts as complete.
    /// </summary>
    public bool Complete(int items) => Clean && Failed == 0 && Created >= items;

    // Whether a pass ran clean. Nothing may have failed, been skipped, cached, known, invalid or
    // unsupported. There must be no error, and nothing may have crashed or been named as a culprit.
    public static bool CleanRun(WarmResult r) => r is not null
        && r.Outcome != WarmOutcome.Culprit
        && r.Failed == 0 && !r.Unclean && !r.Unnamed && !r.DiedUnnamed && r.DriverSkipped == 0
        && r.Skipped == 0 && r.Cached == 0 && r.Known == 0 && r.Invalid == 0 && r.Unsupported == 0
        && r.Error is null
        && (r.Crashed is null || r.Crashed.Count == 0)
        && (r.Culprits is null || r.Culprits.Count == 0);
}
