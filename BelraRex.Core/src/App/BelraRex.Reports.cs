using System.Net.Http.Headers;
using BelraRex.Core.Games;
using Problems = BelraRex.Core.App.ProblemReport;

namespace BelraRex.Core.App;

// The core's reports and what it takes from the maker's server: a game's compatibility rating and
// its receipt, problem reports and the ones sent, a compile's diagnostics when the user agreed to
// share them, the compat feed's word on how similar PCs fared, and the news.
public sealed partial class BelraRex
{
    /// <summary>What is said when a report didn't reach the server.</summary>
    private const string NotSent = "Not sent. Try again later.";

    /// <summary>The check on what the maker's server sends: the maker's keys, unless a test gives its own.</summary>
    internal ContentTrust Trust { get; init; } = new();

    /// <summary>The compat feed accepted last; read from the data folder at its first use.</summary>
    private CompatFeed? compat;
    private bool compatRead;

    private static readonly Lazy<HttpClient> Api = new(() =>
        new HttpClient(RouteFailover.Default, false) { Timeout = TimeSpan.FromSeconds(30) });

    private string CompatFile => Path.Combine(Store.Dir, CompatFeed.FileName);

    private string ProblemsFile => Path.Combine(Store.Dir, "problems-sent.json");

    /// <summary>The GPU vendor as ratings, diagnostics and the compat feed name it: "nvidia", "amd", …</summary>
    private string VendorName => Vendor.Vendor.ToString().ToLowerInvariant();

    /// <summary>The Linux machine a report comes from, with the game's Proton; null on Windows.</summary>
    private static LinuxSystem? LinuxOf(Game g) =>
        OperatingSystem.IsWindows() ? null : new LinuxSystem(LinuxSystem.ThisKernel, ProtonOf(g));

    /// <summary>
    /// The Proton a Steam game runs with: Steam writes its version into the game's prefix, beside
    /// the library's <c>common</c> folder. Null for a game with none.
    /// </summary>
    private static string? ProtonOf(Game g)
    {
        if (SteamSource.AppId(g.Id) is not { } app
            || Vendors.MesaLinux.SteamApps(g.InstallDir) is not { } apps)
            return null;
        var file = Path.Combine(apps, "compatdata", app.ToString(System.Globalization.CultureInfo.InvariantCulture), "version");
        try { return File.Exists(file) ? File.ReadAllText(file).Trim() is { Length: > 0 } v ? v : null : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The processor's name, as the system gives it; "unknown" when it gives none.</summary>
    private static string CpuModel()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) is string name ? name.Trim() : "unknown";
        try
        {
            return File.ReadLines("/proc/cpuinfo").Select(l => l.Split(':', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Trim() == "model name")?[1].Trim() ?? "unknown";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "unknown"; }
    }

    // ── the compatibility rating ──

    public CompatSent ReportSent(string gameId) =>
        Find(gameId) is { Game.Version: not null } s ? CompatSent.For(Store.GameDir(gameId), CompatReport.BuildKey(s.Game)) : null;

    /// <summary>Null when the rating was sent; else why it wasn't.</summary>
    public async Task<string> SendReportAsync(string gameId, CompatChoice choice, bool frameGen, bool upscaler,
        bool mods, CancellationToken ct = default)
    {
        if (Find(gameId) is not { } s) return CompatReport.NoBuild;
        if (CompatReport.WhyNot(s, VendorName, ((IBelraRex)this).LinuxReportsRefused) is { } why) return why;
        var report = new CompatReport(gameId, CompatReport.BuildKey(s.Game), choice, frameGen, upscaler, mods,
            CpuModel(), Vendor.Gpu.Name, VendorName, Vendor.Gpu.DriverVersion,
            OperatingSystem.IsWindows() ? CompatReport.ThisWindows : null, AppVersion.Current.ToString(),
            CompatReport.CompileOf(s, Settings.MaximumPlans)) { Linux = LinuxOf(s.Game) };
        try
        {
            using var content = new ByteArrayContent(report.Body());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var r = await Api.Value.PostAsync(new Uri(RouteFailover.Default.Primary, "v1/compat"), content, ct);
            if (!r.IsSuccessStatusCode) return NotSent;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return NotSent; }
        CompatSent.Save(Store.GameDir(gameId), report.StoreBuildKey, new CompatSent(choice, DateTimeOffset.Now));
        if (!Settings.CompatReportSent) Settings = Settings with { CompatReportSent = true };
        return null;
    }

    // ── problem reports ──

    public string ProblemReport(string gameId, string store, IReadOnlyList<(string Line, string Title)> page, bool withLog)
    {
        var g = Find(gameId)?.Game ?? HiddenGames.FirstOrDefault(h => h.Id == gameId);
        var name = g?.Name ?? gameId;
        var failed = Problems.TailLines(Path.Combine(Store.GameDir(gameId), "warm-failed.log"));
        return Problems.Build(AppVersion.Current.ToString(), name, store, VendorName, Vendor.Gpu.Name,
            Vendor.Gpu.DriverVersion, CompatReport.SystemLine(g is null ? null : LinuxOf(g)),
            page.Select(p => (p.Title, p.Line)),
            withLog ? Problems.LogLines(Store.Dir, [gameId, name, Path.GetFileName(g?.ExePath)]) : null,
            Problems.Masker.ThisPc,
            // The recorder keeps its log beside the game's program.
            g is null ? null : Problems.TraversalLines(Path.Combine(Path.GetDirectoryName(g.ExePath)!, "belrarex.log")),
            failed.Lines.Count > 0 ? failed : null);
    }

    /// <summary>("Sent.", the report's id), or (why not, null).</summary>
    public async Task<(string Sent, string Receipt)> SendProblemAsync(string gameId, string message, string report,
        CancellationToken ct = default)
    {
        var (id, error) = await Problems.SendAsync(message, report, ct);
        if (id is null) return (error, null);
        lock (gate) Community.Write(ProblemsFile, (List<SentProblem>)[.. ProblemsSent(), new SentProblem(gameId, DateTimeOffset.Now, id)]);
        return ("Sent.", id);
    }

    public IReadOnlyList<SentProblem> ProblemsSent() => Community.Read<List<SentProblem>>(ProblemsFile) ?? [];

    // ── diagnostics ──

    /// <summary>
    /// Sends what a game's compile left in its log when the user agreed to share diagnostics; false
    /// when nothing went (not agreed, nothing to tell, or not reached).
    /// </summary>
    public Task<bool> SendDiagnosticsAsync(GameState s, IEnumerable<string> warmLog, DiagnosticFailure? failure,
        IEnumerable<string> crashed, CancellationToken ct = default)
    {
        var report = DiagnosticsReport.Build(warmLog, failure, crashed, Store.LoadGame(s.Game.Id)?.IndexContentHash ?? "",
            s.Engine?.Family ?? "", VendorName, Vendor.Gpu.Name, Vendor.Gpu.DriverVersion, AppVersion.Current.ToString());
        return report is null ? Task.FromResult(false) : new Diagnostics(() => Settings.ShareDiagnostics).SendAsync(report, ct);
    }

    /// <summary>
    /// What a compile's warm leaves for the reports: a failed one's log, kept as the game's
    /// warm-failed.log for its problem report, and the diagnostics, sent when the user agreed.
    /// </summary>
    private void WarmEnded(string gameId, WarmResult w)
    {
        string[] log = [];
        try
        {
            if (w.Log is { } path && File.Exists(path))
            {
                log = File.ReadAllLines(path);
                if (w.Outcome == WarmOutcome.Failed) File.Copy(path, Path.Combine(Store.GameDir(gameId), "warm-failed.log"), true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say($"compile of {gameId}: its log couldn't be read: {e.Message}"); }
        if (Find(gameId) is { } s)
            _ = SendDiagnosticsAsync(s, log, w.Error is { } error ? DiagnosticFailure.FromWarm(error) : null, w.Crashed ?? []);
    }

    // ── content from the maker's server ──

    /// <summary>How similar PCs fared with the game, by the compat feed; null when it says nothing.</summary>
    private SimilarSystems? SimilarOf(Game g)
    {
        lock (gate)
        {
            if (!compatRead) (compat, compatRead) = (CompatFeed.Cached(Trust, CompatFile), true);
            return compat?.For(g, VendorName, Vendor.Gpu.Name);
        }
    }

    /// <summary>Fetches the compat feed (or keeps the last one when the server can't be reached) and
    /// gives each game its word on similar PCs.</summary>
    public async Task FetchCompatFeedAsync()
    {
        var feed = await CompatFeed.FetchAsync(Trust, CompatFile, RouteFailover.Default);
        lock (gate) (compat, compatRead) = (feed, true);
        foreach (var s in Games)
            if (SimilarOf(s.Game) is var similar && similar != s.Similar)
                Put(s with { Similar = similar });
    }

    /// <summary>Fetches the list of games that build their shaders at the main menu, kept in the data folder;
    /// when the server can't be reached, the one kept from the last fetch, else the build's.</summary>
    private async Task FetchBootPrecompilesAsync()
    {
        var file = Path.Combine(Store.Dir, "precompiles-at-boot.json");
        BootPrecompiles.Current = await BootPrecompiles.FetchAsync(file, RouteFailover.Default) ?? BootPrecompiles.Cached(file);
    }

    /// <summary>
    /// The news for this PC, newest first, less what was dismissed, and which of it is unread: from
    /// the maker's server, else the copy kept from the last fetch. <paramref name="ent"/> are the
    /// account's entitlements, <paramref name="token"/> its access token.
    /// </summary>
    public async Task<(IReadOnlyList<NewsItem> Shown, IReadOnlySet<string> Unread)> NewsAsync(
        IReadOnlyCollection<string> ent, string? token = null)
    {
        var file = Path.Combine(Store.Dir, "news.json");
        var channels = News.Channels(AppVersion.Current.Channel);
        var news = await News.FetchAsync(file, Trust, null, token, channels) ?? News.Cached(file, Trust, channels) ?? News.Empty;
        var target = new NewsTarget(AppVersion.Current, ent, Vendor.Vendor, game => Games.Any(s =>
            s.Game.Id == game || string.Equals(s.Game.Name, game, StringComparison.OrdinalIgnoreCase)));
        return NewsState.Of(Store, news.For(target, DateOnly.FromDateTime(DateTime.Now)));
    }
}
