using BelraRex.Core.App;

namespace BelraRex.Core;

/// <summary>
/// Lets reads run side by side while this process's memory stays under <see cref="Limit"/>;
/// past it, after a full collection, they go one at a time.
/// </summary>
public static class ReadGate
{
    /// <summary>
    /// Only one read holds this at a time, once memory is past the limit.
    /// </summary>
    private static readonly SemaphoreSlim one = new(1, 1);

    /// <summary>
    /// Flows with the async call chain, so an entry nested inside a held pass skips the gate rather
    /// than waiting on itself.
    /// </summary>
    private static readonly AsyncLocal<bool> inside = new();

    /// <summary>
    /// Serialises the full collection so that two over-limit callers never collect at once.
    /// </summary>
    private static readonly object collecting = new();

    private static long sampled;
    private static long sampledAt;
    private static long collectAt;
    private static long alone;
    /// <summary>
    /// Milliseconds before the next full collection is allowed; starts at 5 s and doubles while
    /// collecting fails to help.
    /// </summary>
    private static long wait = 5000;

    /// <summary>
    /// When null, Limit falls back to the budget built from this process's available memory.
    /// </summary>
    internal static long? Cap { get; set; }

    /// <summary>
    /// Physical memory available to this process;
    /// <see cref="BelraRex.Core.Planning.PlanBudget.DefaultMemory"/> turns it into
    /// the default <see cref="Limit"/>.
    /// </summary>
    private static readonly long ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>The memory line past which reads go one at a time — <see cref="Cap"/> when set,
    /// else the default budget.</summary>
    public static long Limit => Cap ?? BelraRex.Core.Planning.PlanBudget.DefaultMemory(ram);

    /// <summary>How many reads had to go one at a time.</summary>
    public static long Alone => Interlocked.Read(ref alone);

    /// <summary>How this process's memory use is read.</summary>
    internal static Func<long> Measure { get; set; } = ProcessMemory.Private;

    /// <summary>This process's memory use — the larger of <see cref="Measure"/> and the
    /// managed heap — read again at most every 100 ms unless <paramref name="fresh"/> is set.</summary>
    public static long Used(bool fresh = false)
    {
        var now = Environment.TickCount64;
        // A reading under 100 ms old is reused, so a busy gate does not measure memory on every
        // entry.
        if (!fresh && now - Volatile.Read(ref sampledAt) < 100)
            return Volatile.Read(ref sampled);
        // Either measure alone can read low, so the larger one is taken.
        var read = Math.Max(Measure(), GC.GetTotalMemory(false));
        Volatile.Write(ref sampled, read);
        Volatile.Write(ref sampledAt, now);
        return read;
    }

    /// <summary>Enters the gate: at once while memory is under <see cref="Limit"/>, else after a
    /// full collection, and if that was not enough, one at a time. Nested entries pass straight
    /// through. Dispose the result to leave.</summary>
    public static Held Enter(CancellationToken ct = default)
    {
        // default Held has set false, so disposing a nested pass does not clear inside and
        // releases nothing.
        if (inside.Value)
            return default;
        var limit = Limit;
        if (Used() <= limit)
        {
            // Once memory is back under the limit, the collect delay returns to 5 s.
            if (Volatile.Read(ref wait) != 5000)
                Volatile.Write(ref wait, 5000);
            return new Held(null);
        }
        lock (collecting)
        {
            // Collections are spaced out: a second caller inside the wait skips the collection and
            // only rechecks memory.
            if (Environment.TickCount64 >= collectAt)
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
                // Back under the limit resets the wait to 5 s; still over doubles it, e.g. 5, 10,
                // 20, 40 s, capped at 60 s.
                wait = Used(true) <= limit ? 5000 : Math.Min(wait * 2, 60000);
                collectAt = Environment.TickCount64 + wait;
            }
        }
        // The collection may have freed enough for this read to go side by side.
        if (Used() <= limit)
            return new Held(null);
        // Cancellation throws here before the count rises, so Alone counts only reads that
        // actually entered.
        one.Wait(ct);
        Interlocked.Increment(ref alone);
        return new Held(one);
    }

    /// <summary>A pass through the gate; disposing it lets the next read in.</summary>
    public readonly struct Held : IDisposable
    {
        private readonly SemaphoreSlim held;
        private readonly bool set;

        internal Held(SemaphoreSlim held)
        {
            this.held = held;
            set = true;
            // Marks this async flow as inside, so nested Enter calls pass straight through.
            inside.Value = true;
        }

        public void Dispose()
        {
            if (!set)
                return;
            // Cleared before release, so this flow's next Enter is measured again.
            inside.Value = false;
            held?.Release();
        }
    }
}
