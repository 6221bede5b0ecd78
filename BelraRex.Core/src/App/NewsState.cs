using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>Persisted news memory (<c>news-seen.json</c>).</summary>
/// <param name="WhatsNew">The last version whose what's-new entry was shown, or null when never recorded.</param>
/// <param name="Read">Ids the user has read, newest last.</param>
/// <param name="Dismissed">Ids the user cleared with Dismiss.</param>
/// <param name="Toasted">Ids already toasted — a news item is toasted once, ever, not once per launch.</param>
public sealed record NewsSeen(string? WhatsNew = null, string[]? Read = null, string[]? Dismissed = null, string[]? Toasted = null);

/// <summary>Which news items the page lists, which are unread and which get toasted; the ledger is kept in the app store.</summary>
public static class NewsState
{
    /// <summary>How many ids no longer carried by the feed a ledger keeps, newest kept.</summary>
    private const int Keep = 200;

    /// <summary>Items surfaced per toast run.</summary>
    private const int MaxToasts = 3;

    /// <summary>Toast backlog horizon: on the first run, an item dated before Today.AddDays(-BacklogDays) is recorded as Toasted without surfacing.</summary>
    private const int BacklogDays = 14;

    /// <summary>Applied items (candidate order from News.For) minus dismissed, plus which of those remain unread.</summary>
    public static (IReadOnlyList<NewsItem> Shown, IReadOnlySet<string> Unread) Of(AppStore store, IEnumerable<NewsItem> items)
    {
        NewsSeen seen = store.LoadNewsSeen();
        var dismissed = new HashSet<string>(seen.Dismissed ?? Array.Empty<string>(), StringComparer.Ordinal);
        var shown = items.Where(i => !dismissed.Contains(i.Id)).ToList();
        var read = new HashSet<string>(seen.Read ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Unread is computed only over shown items, so dismissed items never count as unread.
        return (shown, shown.Select(i => i.Id).Except(read).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>Marks the given ids as read.</summary>
    public static void MarkRead(AppStore store, IEnumerable<string> ids, IReadOnlyCollection<string> feed) => Update(store, s => s with {Read = Add(s.Read, ids, feed)});

    /// <summary>The Dismiss button: gone from the page permanently, and read so it never shows as unread.</summary>
    public static void Dismiss(AppStore store, string id, IReadOnlyCollection<string> feed) => Update(store, s => s with {Dismissed = Add(s.Dismissed, new[] {id}, feed), Read = Add(s.Read, new[] {id}, feed)});

    /// <summary>Pop-up subset of <paramref name="shown"/>: unread AND not yet toasted. All of those are recorded as Toasted in one lock region; on the first run, those older than <see cref="BacklogDays"/> are not surfaced. Returns (Surfaced ≤ <see cref="MaxToasts"/>, More = the remaining count beyond <see cref="MaxToasts"/>).</summary>
    public static (IReadOnlyList<NewsItem> Surfaced, int More) ToastDue(AppStore store, IEnumerable<NewsItem> shown, IReadOnlyCollection<string> feed, DateOnly today)
    {
        // Load, filter and save share the lock with Update so a concurrent MarkRead or Dismiss
        // cannot be overwritten.
        lock (Lock)
        {
            NewsSeen seen = store.LoadNewsSeen();
            // An item already read or toasted is never due; null lists count as containing
            // nothing.
            List<NewsItem> due = shown.Where(i => seen.Read?.Contains(i.Id) != true && seen.Toasted?.Contains(i.Id) != true).ToList();
            // Backlog applies only while Toasted is null, the first run. With today 2026-10-22, an
            // item dated 2026-10-07 is backlogged and 2026-10-08 is not, since the cutoff is
            // 2026-10-08.
            List<NewsItem> backlog = seen.Toasted is null ? due.Where(i => News.Day(i.Date) is { } d && d < today.AddDays(-BacklogDays)).ToList() : new List<NewsItem>(); // first-ever run (Toasted null) skips items older than the backlog horizon
            List<NewsItem> recent = due.Except(backlog).ToList();
            if (due.Count > 0)
            {
                // All due ids are recorded, backlogged and over-limit ones included, so each is
                // toasted at most once ever. Saving only when something is due leaves Toasted null
                // on a first run with nothing due, so that run still counts as first later.
                store.SaveNewsSeen(seen with {Toasted = Add(seen.Toasted, due.Select(i => i.Id), feed)});
            }
            // With five recent items, three surface and More is 2; first-run backlog items
            // count in neither.
            return (recent.Take(MaxToasts).ToList(), Math.Max(0, recent.Count - MaxToasts));
        }
    }

    /// <summary>First line of a body, for toasts.</summary>
    public static string FirstLine(string body) => body.Split('\n', 2)[0].Trim();

    /// <summary>The "+N more" overflow line for <see cref="ToastDue"/>'s <c>More</c> count.</summary>
    public static string MoreLine(int n) => $"{n} more news item{(n == 1 ? "" : "s")} in BelraRex";

    /// <summary>Unconditional read-modify-write: every call saves, even when <paramref name="change"/> is a no-op; only <see cref="ToastDue"/> skips its save, and only when nothing is due at all.</summary>
    private static void Update(AppStore store, Func<NewsSeen, NewsSeen> change)
    {
        lock (Lock)
        {
            // The whole load, change and save runs under the shared lock so two updates cannot
            // interleave and lose one write.
            store.SaveNewsSeen(change(store.LoadNewsSeen()));
        }
    }

    /// <summary>Seen ids plus <paramref name="more"/>; ids the current feed no longer carries age out from the oldest beyond <see cref="Keep"/>.</summary>
    private static string[] Add(string[]? ids, IEnumerable<string> more, IReadOnlyCollection<string> feed)
    {
        // Existing ids keep their position and new ones append after them, so ledger order stays
        // oldest first and a repeated id keeps its first spot.
        IEnumerable<string> ordered = (ids ?? Array.Empty<string>()).Concat(more).Distinct().ToList();
        // Only ids absent from the feed are capped: the last Keep of them in ledger order survive,
        // while ids still in the feed are always kept.
        HashSet<string> kept = ordered.Where(i => !feed.Contains(i)).TakeLast(Keep).ToHashSet();
        // Filtering the ordered list rather than the sets keeps the original order in the saved
        // array.
        return ordered.Where(i => feed.Contains(i) || kept.Contains(i)).ToArray();
    }

    /// <summary>A sample news item.</summary>
    public static NewsItem Sample { get; } = new("sample", "2026-10-22", "News from BelraRex", "The first line of a news item shows here");

    private static readonly object Lock = new();
}
