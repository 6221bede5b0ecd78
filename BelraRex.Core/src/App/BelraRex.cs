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

    /// <summary>
    /// The library the recorder goes in as for an offline or risk session, by the game's API (whatever
    /// the text says it was read from): d3d11.dll for DirectX 11, d3d9.dll for DirectX 9, else d3d12.dll.
    /// </summary>
    public static string RiskDll(EngineInfo? engine, VendorCaps caps) =>
        engine?.GraphicsApi.StartsWith("D3D11", StringComparison.Ordinal) == true ? "d3d11.dll" : Records9(engine) ? "d3d9.dll" : "d3d12.dll";
}
