using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

/// <summary>
/// The Settings page: the switches kept in <see cref="Settings"/>, one cache limit for every game,
/// Windows' disk cleanup kept off the shader cache, the caches kept aside and the recorders removed.
/// Each switch writes a changed copy of the settings to the core.
/// </summary>
public sealed class SettingsVm : Bindable
{
    private static Settings S { get => Host.Core.Settings; set => Host.Core.Settings = value; }

    private int limitGb = 16;
    private string? status;

    /// <summary>The games whose cache is kept aside.</summary>
    public static IEnumerable<GameState> KeptGames => Host.Core.Games.Where(g => g.Kept is not null);

    public bool NotifyNewShaders { get => S.NotifyNewShaders; set { S = S with { NotifyNewShaders = value }; Changed(); } }
    public bool CompileNewGames { get => S.CompileNewGames; set { S = S with { CompileNewGames = value }; Changed(); } }
    public bool Traversal { get => S.Traversal == TraversalMode.All; set { S = S with { Traversal = value ? TraversalMode.All : TraversalMode.Off, TraversalAsked = true }; Changed(); } }
    public bool CompactUi { get => S.CompactUi; set { S = S with { CompactUi = value }; Changed(); } }
    public bool RecordAllGames { get => S.RecordAllGames; set { S = S with { RecordAllGames = value }; Changed(); } }
    public bool RecordAntiCheatGames { get => S.RecordAntiCheatGames; set { S = S with { RecordAntiCheatGames = value }; Changed(); } }
    public bool KeepCachesAside { get => S.KeepCachesAside; set { S = S with { KeepCachesAside = value }; Changed(); } }

    /// <summary>The limit, in GB, that Apply gives every game.</summary>
    public int LimitGb { get => limitGb; set { limitGb = CompileLimit.Clamp(value); Changed(nameof(LimitGb)); } }

    /// <summary>What the driver's cache takes now, against its own limit.</summary>
    public string CacheLine
    {
        get
        {
            var used = Host.Core.Vendor.GetCacheUsage().BytesOnDisk;
            return Host.Core.Vendor.GetCacheLimit().Bytes is { } limit
                ? $"The driver's cache takes {Format.Bytes(used)} of {Format.Bytes(limit)}."
                : $"The driver's cache takes {Format.Bytes(used)}.";
        }
    }

    /// <summary>Whether Windows' disk cleanup has a say over the shader cache here.</summary>
    public bool ShowsCleanup => D3DSCache.CleanupKept() is not null;

    public string CleanupLine => D3DSCache.CleanupKept() is true
        ? "Windows' disk cleanup leaves the shader cache alone."
        : "Windows' disk cleanup may empty the shader cache, and games then compile again.";

    public bool CanKeepFromCleanup => D3DSCache.CleanupKept() is false;

    public bool HasKept => KeptGames.Any();

    public string KeptLine => HasKept
        ? $"{KeptGames.Count()} {(KeptGames.Count() == 1 ? "game" : "games")} kept aside, {Format.Bytes(KeptGames.Sum(g => g.Kept!.Bytes))}."
        : "No game is kept aside.";

    /// <summary>What the last action did, or why it didn't.</summary>
    public string? Status { get => status; private set { status = value; Changed(nameof(Status), nameof(HasStatus)); } }
    public bool HasStatus => status is not null;

    public void GamesChanged() => Changed(nameof(HasKept), nameof(KeptLine));

    public void Refresh() => Changed();

    private void OnQueue(QueueItem _) => Host.Ui.TryEnqueue(() => Changed(nameof(CacheLine)));

    /// <summary>Follows the queue while the page is shown, as a compile fills the cache.</summary>
    public void Watch(bool on)
    {
        if (on) Host.Core.QueueChanged += OnQueue;
        else Host.Core.QueueChanged -= OnQueue;
    }

    /// <summary>Gives every game the limit, once confirmed.</summary>
    public async Task ApplyLimitAsync(Func<string, string, string, Task<bool>> confirm)
    {
        if (!await confirm($"Limit every game to {limitGb} GB?",
                "Each game's compiled cache is kept under this size. A limit set on a game's own page is replaced.", "Apply")) return;
        var gb = limitGb;
        await Task.Run(() => { foreach (var g in Host.Core.Games) Host.Core.SetGameCacheCap(g.Game.Id, gb); });
        Status = $"Every game is limited to {gb} GB.";
    }

    /// <summary>Takes every game's own limit off, so the default holds again, once confirmed.</summary>
    public async Task ApplyAutoAsync(Func<string, string, string, Task<bool>> confirm)
    {
        if (!await confirm("Use the default limit for every game?",
                "A limit set on a game's own page is taken off.", "Use default")) return;
        await Task.Run(() => { foreach (var g in Host.Core.Games) Host.Core.SetGameCacheCap(g.Game.Id, null); });
        Status = "Every game uses the default limit.";
    }

    /// <summary>Keeps Windows' disk cleanup off the shader cache.</summary>
    public async Task ApplyShaderCleanupAsync()
    {
        try { Status = await Task.Run(() => D3DSCache.KeepFromCleanup(true)); }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or UnauthorizedAccessException
                                  or System.Security.SecurityException or IOException)
        { Status = e.Message; }
        Changed(nameof(CleanupLine), nameof(CanKeepFromCleanup));
    }

    /// <summary>Removes the recorder from every game, once confirmed; the games whose recorder stayed are named.</summary>
    public async Task RemoveRecordersAsync(Func<string, string, string, Task<bool>> confirm)
    {
        if (!await confirm("Remove recorders?",
                "BelraRex removes its recorder from every game. Close your games first: a game that's running keeps its recorder.",
                "Remove")) return;
        var removed = await Task.Run(() => Host.Core.RemoveRecordersFromAllGames());
        var games = Host.Core.Games;
        List<string> left =
        [
            .. removed.Games.Where(r => r.Left != null)
                .Select(r => (games.FirstOrDefault(s => s.Game.Id == r.GameId)?.Game.Name ?? r.Folder) + ": " + r.Left),
            .. removed.VulkanLeft is { } vk ? new[] { "Vulkan recorders' registrations: " + vk } : [],
        ];
        Status = left.Count == 0 ? "The recorders are removed." : "Some recorders are still in place:\n" + string.Join("\n", left);
    }
}
