using BelraRex.Core.Games;
using BelraRex.Core.Vendors;

namespace BelraRex.Core.App;

/// <summary>
/// The app's core over its data folder: driver → scan → cache → queue → warmer, as
/// <see cref="IBelraRex"/> sets out. Both frontends create it on <see cref="AppStore.DefaultDir"/>.
/// </summary>
public sealed partial class BelraRex : IBelraRex
{
    public BelraRex(AppStore store) : this(store, null)
    {
    }

    /// <param name="vendor">The GPU's backend; null picks this machine's. Tests give a made-up one.</param>
    internal BelraRex(AppStore store, IGpuVendorBackend? vendor)
    {
        Store = store;
        // A first start saves its settings at once, so the first use stays the day it was.
        if (store.LoadSettings() is { } saved) settings = saved;
        else Settings = DefaultSettings();
        Vendor = vendor ?? GpuBackends.Pick(Path.Combine(store.Dir, "games"), settings.Gpu);
        readers = new EngineReaders(store.Dir);
        Manual = new ManualSource(Path.Combine(store.Dir, ManualSource.FileName));
        var said = new Said(this);
        sources =
        [
            new SteamSource { Log = said },
            new SteamShortcutSource { Log = said },
            .. HeroicSource.Runners.Select(r => new HeroicSource(r)),
            new LutrisSource { Log = said },
            new FaugusSource { Log = said },
            new RiotSource(),
            new GryphlineSource(),
            Manual,
        ];
        foreach (var s in sources.OfType<ILeavesOut>()) s.LeftOut = LeftOut;
    }

    /// <summary>The data folder this core keeps its settings, games and logs in.</summary>
    public AppStore Store { get; }

    /// <summary>Where the core reports what it does, for the support log.</summary>
    public IProgress<string>? Log { get; set; }

    // ── queue, compile and stale results (step 15) ──

    public IReadOnlyList<QueueItem> Queue { get; private set; } = [];
#pragma warning disable CS0067
    public event Action<QueueItem>? QueueChanged;
#pragma warning restore CS0067
    public bool QueueRunning { get; private set; }
    public bool Compiling { get; private set; }
    public void Enqueue(string gameId) => throw new NotImplementedException("step 15");
    public void StartQueue() => throw new NotImplementedException("step 15");
    public void Compile(string gameId) => throw new NotImplementedException("step 15");
    public void CompileMax(string gameId) => throw new NotImplementedException("step 15");
    public void CompileRtOnly(string gameId) => throw new NotImplementedException("step 15");
    public void MoveInQueue(string gameId, int index) => throw new NotImplementedException("step 15");
    public void EnqueueWhenIdle(string gameId) => throw new NotImplementedException("step 15");
    public void EnqueueRightAway(string gameId) => throw new NotImplementedException("step 15");
    public void CheckPlansNow() => throw new NotImplementedException("step 15");
    public void Remove(string gameId) => throw new NotImplementedException("step 15");
    public void PauseQueue() => throw new NotImplementedException("step 15");
    public void ResumeQueue() => throw new NotImplementedException("step 15");
    public void StopQueue() => throw new NotImplementedException("step 15");
    public IReadOnlyList<GameState> StaleGames() => throw new NotImplementedException("step 15");
    public IReadOnlyList<GameState> DriverStaleGames() => throw new NotImplementedException("step 15");
    public void DismissStale() => throw new NotImplementedException("step 15");
    public bool ShouldNotifyStale() => throw new NotImplementedException("step 15");
    public void ApplyDriverUpdateMode() => throw new NotImplementedException("step 15");
    public static string CompiledNotice(string game) => throw new NotImplementedException("step 15");
    public static bool Stalled(QueueItem q) => throw new NotImplementedException("step 15");
    public static string? MemoryLimitNote(WarmProgress w) => throw new NotImplementedException("step 15");
    public static bool WaitsOnItsOwn(QueueItem q) => throw new NotImplementedException("step 15");
    public static int UsedThreads(int threads) => throw new NotImplementedException("step 15");
    public static bool CanRaiseCacheLimit(VendorCaps caps, CacheLimit? limit) => throw new NotImplementedException("step 15");
    public static bool Records9(EngineInfo? engine) => throw new NotImplementedException("step 15");
    public static string RecorderFile(GameState s, string dll) => throw new NotImplementedException("step 15");
    public static string StartedNotice(string game) => throw new NotImplementedException("step 15");
}
