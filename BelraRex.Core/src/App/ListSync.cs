using System.Collections.ObjectModel;

namespace BelraRex.Core.App;

/// <summary>
/// Brings an observable list to the wanted order with as few changes as possible, comparing
/// items by reference.
/// </summary>
public static class ListSync
{
    /// <summary>
    /// Items are compared by reference, so an equal but distinct instance counts as a different
    /// item. Assumes want holds no duplicate references.
    /// </summary>
    public static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> want) where T : class
    {
        // Removes the unwanted items first, from the end, so the indices still to be visited stay
        // valid.
        var keep = want.ToHashSet(ReferenceEqualityComparer.Instance);
        for (var i = target.Count - 1; i >= 0; i--)
            if (!keep.Contains(target[i])) target.RemoveAt(i);
        for (var w = 0; w < want.Count; w++)
        {
            // When the wanted item is one slot further on and the item in its place is wanted
            // later, removing that item is enough.
            if (w < target.Count && ReferenceEquals(target[w], want[w])) continue;
            // Example: target A B C and want B C. At w=0, B sits one slot further on and A is
            // wanted later, so only A is removed.
            if (w + 1 < target.Count && ReferenceEquals(target[w + 1], want[w]) && IndexOf(want, target[w], w + 2) >= 0)
            { target.RemoveAt(w); continue; }
            // Otherwise take the wanted item out of its later slot, if any, and insert it here.
            var j = IndexOf(target, want[w], w + 1);
            // j is after w, so removing it leaves the insert position unchanged.
            if (j >= 0) target.RemoveAt(j);
            target.Insert(w, want[w]);
        }
    }

    /// <summary>
    /// Returns -1 when from is at or past the end.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, T item, int from) where T : class
    {
        for (var i = from; i < list.Count; i++) if (ReferenceEquals(list[i], item)) return i;
        return -1;
    }
}
