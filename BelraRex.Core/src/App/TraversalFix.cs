using BelraRex.Core.Vulkan;

namespace BelraRex.Core.App;

/// <summary>
/// Traversal stutter fix (experimental): its texts, its choices in Settings and per game, and where
/// it applies.
/// </summary>
public static class TraversalFix {
    public const string Title = "Traversal stutter fix (experimental)";

    // The first-run ask: what it does, what it doesn't promise, that it's reversible. Two buttons,
    // so the point of asking is choice.
    public const string AskIntro = "I've been investigating for a while and working on a potential fix for big traversal stutters and I found a way that seems to reduce the big spikes a lot.";
    public const string AskBody =
        "BelraRex can try to reduce the stutter when a game streams in a new area. " +
        "Experimental, and only in games with the recorder.";
    public const string VramLine = "Recommended for GPUs with more than 8 GB of VRAM.";
    public const string LowVramWarning = "Your GPU reports 8 GB of VRAM or less. Games may crash with the fix enabled.";
    public const string AskFooter = "Change it any time in Settings, or turn it off for one game on its page.";
    public const string AskAll = "Enable for all games";
    public const string AskNotNow = "Keep it off";
    public const string SettingsLine = "May reduce stutter when a game loads a new area. Works in games that have the recorder.";
    public const string PerGameLine = "You can turn it off for one game on its page.";
    public const string GameLine = "May reduce stutter when the game loads a new area.";
    public const string RecorderOffLine = "Works while Record while I play is on.";

    /// <summary>Windows only.</summary>
    public static bool Available => OperatingSystem.IsWindows();

    /// <summary>The first-run question is offered once, until answered.</summary>
    public static bool Asks(Settings s) => Available && s.WelcomeSeen && !s.TraversalAsked;

    /// <summary>Either answer counts as asked; the mode carries the chosen branch.</summary>
    public static Settings Answered(Settings s, TraversalMode mode) => s with { Traversal = mode, TraversalAsked = true };

    /// <summary>Where the fix can apply: not a D3D11 recording and not Vulkan; without anti-cheat, wherever the recorder isn't skipped; with it, only where the eligible path loads d3d12.dll.</summary>
    public static bool Applies(GameState s, VendorCaps caps) =>
        Available && !s.Records11 && (s.Engine is not { } e1 || !VulkanPlan.IsVulkan(e1))
        && (!s.AnyAntiCheat
            ? s.RecorderSkip is null
            : (s.RiskEligible || s.OfflineEligible) && BelraRex.RiskDll(s.Engine, caps)
            == "d3d12.dll");

    /// <summary>
    /// The per-game default: on only for games without anti-cheat, and only when the fix is enabled
    /// for all games.
    /// </summary>
    public static bool ByDefault(Settings st, GameState s) => !s.AnyAntiCheat && st.Traversal == TraversalMode.All;

    /// <summary>Effective state: the game's own choice, else the default; off wherever the fix doesn't apply.</summary>
    public static bool On(Settings st, GameState s, VendorCaps caps) =>
        Applies(s, caps) && (s.TraversalOverride ?? ByDefault(st, s));

    /// <summary><c>null</c> iff <c>DedicatedVideoMemory == 0</c>: no way to distinguish unreadable from none, status stays silent rather than guessing.</summary>
    public static bool? LowVram(GpuInfo gpu) =>
        gpu.DedicatedVideoMemory == 0 ? null : gpu.DedicatedVideoMemory < 9663676416;

    /// <summary>
    /// Index 1 is All and every other index maps to Off, matching the order of SettingsChoices.
    /// </summary>
    public static int SettingsIndex(Settings s) => s.Traversal == TraversalMode.All ? 1 : 0;

    public static TraversalMode SettingsAt(int index) => index == 1 ? TraversalMode.All : TraversalMode.Off;

    /// <summary>
    /// The order must match GameIndex and OverrideAt: 0 is default, 1 is on, 2 is off.
    /// </summary>
    public static List<string> GameChoices(Settings st, GameState s) =>
        ["Default (" + (ByDefault(st, s) ? "on" : "off") + ")", "On", "Off"];

    public static int GameIndex(GameState s) =>
        s.TraversalOverride is null ? 0 : s.TraversalOverride.Value ? 1 : 2;

    public static bool? OverrideAt(int index) => index switch { 1 => true, 2 => false, _ => null };

    /// <summary>The games page's line about the fix for this game.</summary>
    public static string GameNote(GameState s, GpuInfo gpu) =>
        GameLine + (s.AnyAntiCheat ? " " + AntiCheatLine(s) : s.RecorderEffective ? "" : " " + RecorderOffLine)
        + (LowVram(gpu) == true ? "" : " " + VramLine);

    // The fix's values by the names they are set under; applying and restoring both use exactly these.
    internal static readonly Dictionary<string, string> Keys = new() {
        ["suballocate"] = "1",
        ["uav_buffers"] = "0",
        ["max_pool_mb"] = "4096",
    };
    public static readonly string[] SettingsChoices = ["Off", "On"];

    public static string AntiCheatLine(GameState s) =>
        (BelraRex.AntiCheatOpen(s) ? "Its anti-cheat check didn't finish"
                  : $"This game contains {BelraRex.AntiCheatName(s)}")
        + ". Enabling the fix is at your own risk. BelraRex isn't responsible for bans.";

}
