using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BelraRex.Core.App;

public static partial class BeforeAfter
{
    /// <summary>
    /// The shortest play a run may have and still make a comparison; RunProblem rejects anything
    /// under it.
    /// </summary>
    public static readonly TimeSpan MinPlay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// With fewer shader compilation stutters than this in the before run, the game is reported
    /// as already smooth.
    /// </summary>
    public const int SmoothStutters = 3;

    /// <summary>
    /// The leading space separates the link from the sentence it ends; WithoutLink strips this bare
    /// domain again before posting.
    /// </summary>
    private const string ShareLink = " stutterfix.example";
    /// <summary>
    /// The post budget that PostLength is measured against.
    /// </summary>
    private const int ShareMax = 280;
    /// <summary>
    /// Every domain counts as this many characters in PostLength, whatever its real length.
    /// </summary>
    private const int LinkWeight = 23;
    public const string Link = "https://stutterfix.example";
    private const string NoFrames = "The {0} run has no frame times";
    private const string NoCreates = "The {0} run has no pipeline log";
    private const string TooShort = "The {0} run had {1} of play, play at least {2}.";
    private const string LibraryLoads = "The after run loaded {0} more pipelines from the game's own cache, not counted for BelraRex";
    private const string OtherSettings = "The runs had different resolutions or display formats: {0} before, {1} after";
    private const string OverlayOnce = "The in-game countdown was on in one run only";
    private const string MaxCompiled = "The after run was compiled with Max compile";
    private const string Crashed = "The game didn't close normally in the before run";
    public const string MaybeWarm = "AMD's DirectX 11 driver cache can't be checked, so the before run may not have been fully cold";
    public const string VulkanNotCold = "Some of the driver's Vulkan cache couldn't be set aside or cleared, so the before run may not have been fully cold";
    private const string MaybeHelped = "The game's DirectX 11 driver cache couldn't be told from another app's, so the after run may have used the before run's";
    private const string FrameGenBoth = "Frame generation was {0} in both runs.";
    private const string FrameGenOne = "Frame generation was on in the {0} run only.";
    private const string Share = "Shader compilation stutter in {0}: {1} → {2} in {3} of play after BelraRex precompiled its shaders.";
    private const string ShareReady = " {0}% of pipelines were ready instead of {1}%.";
    private const string ShareSmooth = "{0} was already smooth here: BelraRex took it from {1}% to {2}% of pipelines ready.";
    private const string ShareSmoothNoShare = "{0} was already smooth here: {1} → {2} shader compilation stutters in {3} of play with BelraRex.";
    private const string ShareDx11 = "{0} on DirectX 11: {1} → {2} stutters of 50 ms or more in {3} of play, before and after BelraRex precompiled its shaders.";
    public const string Dx11Label = "DirectX 11: BelraRex can't tell shader compilation stutters from other stutters";

    /// <summary>
    /// (checked, enabled, reason it isn't).
    /// </summary>
    public static (bool Offered, bool CanStart, string BlockedBy) StartButton(bool on, string? blocked)
        => (on, on && blocked == null, blocked ?? "");

    /// <summary>
    /// Why a run can't make a comparison, in wording for the player. Null when it can.
    /// </summary>
    public static string? RunProblem(SessionSnapshot? run, bool before)
    {
        var name = before ? "before" : "after";
        // A missing run and a run with zero frames get the same message, so the player only hears
        // that frame times are absent.
        if (run is null || run.Frames == 0) return F(NoFrames, name);
        if (run.Creates is null) return F(NoCreates, name);
        // Play minutes are truncated, so 179 seconds reads as "2 min" against a 3 min minimum.
        if (run.PlaySeconds < MinPlay.TotalSeconds)
            return F(TooShort, name,
                run.PlaySeconds < 60 ? "under a minute" : $"{(int)(run.PlaySeconds / 60)} min", $"{(int)MinPlay.TotalMinutes} min");
        return null;
    }

    public static RunStats Stats(SessionSnapshot s)
    {
        // Only shader hitches count as shader stutters; the DirectX 11 figures count shader and
        // other hitches together, because there the causes can't be told apart.
        var shader = s.Hitches.Where(h => h.Cause == HitchCause.Shader).Select(h => h.Ms).ToList();
        var dx11 = s.Hitches.Where(h => h.Cause is HitchCause.Shader or HitchCause.Other).Select(h => h.Ms).ToList();
        // Hitch times are summed in ms and divided by 1000 for seconds; DefaultIfEmpty keeps Max
        // from throwing on a run with no hitches and gives a worst of 0, which Ms prints as
        // "none".
        return new(s.PlaySeconds, shader.Count, shader.Sum() / 1000, shader.DefaultIfEmpty(0).Max(),
            s.Creates?.ReadyShare, s.Creates?.PlayCompiles ?? 0, s.Low1PctFps, s.AvgFps,
            s.Hitches.Count(h => h.Cause == HitchCause.Other), dx11.Count, dx11.Sum() / 1000, dx11.DefaultIfEmpty(0).Max());
    }

    public static Comparison Compare(SessionSnapshot before, SessionSnapshot after, string? notCold = null, bool afterHelped = false, bool max = false)
    {
        var b = Stats(before);
        var a = Stats(after);
        var dx11 = before.D3D11 || after.D3D11;
        // Already smooth is never claimed on DirectX 11, since its stutter counts mix causes.
        var smooth = !dx11 && b.ShaderStutters < SmoothStutters;
        var notes = new List<string>();
        // Only an increase in library loads is noted; fewer loads in the after run add no note.
        var loaded = (after.Creates?.Library ?? 0) - (before.Creates?.Library ?? 0);
        if (loaded > 0)
            notes.Add(F(LibraryLoads, loaded));
        if (before.SwapChain is not null && after.SwapChain is not null && before.SwapChain != after.SwapChain)
            notes.Add(F(OtherSettings, before.SwapChain, after.SwapChain));
        if (before.Overlay != after.Overlay)
            notes.Add(OverlayOnce);
        if (!before.CleanExit)
            notes.Add(Crashed);
        if (max)
            notes.Add(MaxCompiled);
        // A cold-run doubt takes the place of the after-run-helped note, so at most one of the two
        // is shown.
        if (notCold is not null)
            notes.Add(notCold);
        else if (afterHelped)
            notes.Add(MaybeHelped);
        // The frame-generation note needs both runs to report it; if either is null, nothing is
        // said.
        if (before.FrameGen is { } beforeOn && after.FrameGen is { } afterOn)
            notes.Add(beforeOn == afterOn ? F(FrameGenBoth, beforeOn ? "on" : "off") : F(FrameGenOne, beforeOn ? "before" : "after"));
        // The per-10-minute figures switch on when the play times differ by more than 10% of the
        // shorter one; for example 300 s and 340 s differ by 40, over 30.
        return new(b, a, Math.Abs(b.PlaySeconds - a.PlaySeconds) > 0.1 * Math.Min(b.PlaySeconds, a.PlaySeconds), smooth, notes, dx11);
    }

    /// <summary>Rounded to whole minutes, so two runs a few seconds short of each other still
    /// share a "five minutes" and only write it out twice when they really differ.</summary>
    public static (int Before, int After) PlayMinutes(Comparison c) => (
        (int)Math.Round(c.Before.PlaySeconds / 60, MidpointRounding.AwayFromZero),
        (int)Math.Round(c.After.PlaySeconds / 60, MidpointRounding.AwayFromZero));

    /// <summary>
    /// What to copy and post about a finished run. The game's name is shortened until the text
    /// fits a post.
    /// </summary>
    public static string ShareText(string game, Comparison c)
    {
        var (before, after) = PlayMinutes(c);
        var play = before == after ? $"{before} minutes" : $"{before} and {after} minutes";
        var (b, a) = (c.Before.ReadyShare, c.After.ReadyShare);
        string Text(string name) => (c.Dx11
                ? F(ShareDx11, name, c.Before.Hitches, c.After.Hitches, play)
                : c.AlreadySmooth && b is { } rb && a is { } ra ? F(ShareSmooth, name, Percent(rb), Percent(ra))
                : c.AlreadySmooth ? F(ShareSmoothNoShare, name, c.Before.ShaderStutters, c.After.ShaderStutters, play)
                : F(Share, name, c.Before.ShaderStutters, c.After.ShaderStutters, play)
                    + (b is { } bs && a is { } as_ ? F(ShareReady, Percent(as_), Percent(bs)) : ""))
            + ShareLink;
        var text = Text(game);
        // Shortens the name one character at a time, with an ellipsis, until the text fits; it
        // stops at one character, so a text that still doesn't fit is returned over budget.
        for (var i = game.Length - 1; i >= 1 && PostLength(text) > ShareMax; i--)
            text = Text(game[..i].TrimEnd() + "…");
        return text;
    }

    /// <summary>
    /// How much of the post's budget the text uses: any domain counts as twenty-three characters,
    /// and characters outside the ranges weighted as one count as two.
    /// </summary>
    public static int PostLength(string text) =>
        Domain().Replace(text, new string('x', LinkWeight)).EnumerateRunes().Sum(r =>
            r.Value is <= 0x10FF
                or >= 0x2000 and <= 0x200D
                or >= 0x2010 and <= 0x201F
                or >= 0x2032 and <= 0x2037 ? 1 : 2);

    /// <summary>
    /// Matches bare domains like the share link, so they are weighted as links even without a
    /// scheme.
    /// </summary>
    [GeneratedRegex(@"\b(?:[A-Za-z0-9-]+\.)+[A-Za-z]{2,}\b")]
    private static partial Regex Domain();

    /// <summary><paramref name="share"/> is 0 to 1; rounds up to 100% only when it is
    /// actually all.</summary>
    private static int Percent(double share) => share >= 1 ? 100 : Math.Min(99, (int)Math.Round(share * 100));

    /// <summary>
    /// Invariant culture keeps numbers in the share and report text the same on every PC locale.
    /// </summary>
    private static string F(string format, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);

    /// <summary>
    /// Everything printed under the hero number, the same words on screen and on the PNG.
    /// </summary>
    public static ReportText Report(string game, BeforeAfterResult r, GpuVendor vendor)
    {
        var c = r.Compare;
        // Per-10-minute rate: 30 stutters in 900 s gives 30 * 600 / 900 = 20.
        string Count(long n, RunStats run) => $"{n:N0}"
            + (c.PerTenMinutes && run.PlaySeconds > 0 ? $"  ({n * 600 / run.PlaySeconds:0.#} per 10 min)" : "");
        var subtitle = c.Dx11 ? Dx11Label
            : c.AlreadySmooth ? "Already smooth on this PC: few shader compilation stutters even before the compile"
            : "Shader compilation stutter before and after BelraRex compiled its shaders";
        var tiles = c.Dx11
            ? new[] { ("STUTTERS", $"{c.Before.Hitches:N0}  →  {c.After.Hitches:N0}"),
                ("TIME FROZEN", $"{c.Before.HitchSeconds:0.0} s  →  {c.After.HitchSeconds:0.0} s"),
                ("WORST STUTTER", $"{Ms(c.Before.WorstHitchMs)}  →  {Ms(c.After.WorstHitchMs)}") }
            : new[] { ("SHADER COMPILATION STUTTERS", $"{c.Before.ShaderStutters:N0}  →  {c.After.ShaderStutters:N0}"),
                ("READY FROM THE CACHE", $"{Pct(c.Before.ReadyShare)}  →  {Pct(c.After.ReadyShare)}"),
                ("WORST STUTTER", $"{Ms(c.Before.WorstStutterMs)}  →  {Ms(c.After.WorstStutterMs)}") };
        var rows = new List<ReportRow> { new("Play time", Clock(c.Before.PlaySeconds), Clock(c.After.PlaySeconds)) };
        if (c.Dx11)
        {
            rows.Add(new("Stutters of 50 ms or more", Count(c.Before.Hitches, c.Before), Count(c.After.Hitches, c.After)));
            rows.Add(new("Time frozen by them", $"{c.Before.HitchSeconds:0.0} s", $"{c.After.HitchSeconds:0.0} s"));
            rows.Add(new("Worst stutter", Ms(c.Before.WorstHitchMs), Ms(c.After.WorstHitchMs)));
        }
        else
        {
            rows.Add(new("Shader compilation stutters", Count(c.Before.ShaderStutters, c.Before), Count(c.After.ShaderStutters, c.After)));
            rows.Add(new("Ready from the cache", Pct(c.Before.ReadyShare), Pct(c.After.ReadyShare)));
            // Ray tracing is hidden on a card with none, and on any card during a run with none:
            // an all-zero row is noise, not information.
            if (r.Before.Creates is { } before && r.After.Creates is { } after
                && before.StateObjectsReady + before.StateObjectsCompiled
                 + after.StateObjectsReady + after.StateObjectsCompiled > 0)
                rows.Add(new("Ray tracing ready from the cache", Rt(before), Rt(after)));
            rows.Add(new("Pipelines compiled while playing", Count(c.Before.PlayCompiles, c.Before), Count(c.After.PlayCompiles, c.After)));
            rows.Add(new("Time frozen by shader compilation stutters", $"{c.Before.FrozenSeconds:0.0} s", $"{c.After.FrozenSeconds:0.0} s"));
            rows.Add(new("Worst shader compilation stutter", Ms(c.Before.WorstStutterMs), Ms(c.After.WorstStutterMs)));
        }
        rows.Add(new("1% low", $"{c.Before.Low1PctFps:0} fps", $"{c.After.Low1PctFps:0} fps"));
        rows.Add(new("Average", $"{c.Before.AvgFps:0} fps", $"{c.After.AvgFps:0} fps",
            "1% low and average count from the game's first frame, menus and loading included, so a faster start alone raises them."));
        if (!c.Dx11)
            rows.Add(new("Other hitches (not shader-related)", Count(c.Before.OtherHitches, c.Before), Count(c.After.OtherHitches, c.After),
                "Streaming hitches can drop on a second run: Windows keeps the game's files in memory."));
        var notes = new List<string>(c.Notes);
        if (c.Dx11)
            notes.Add("On DirectX 11 stutters on loading screens count too, and streaming stutters can drop on a second run.");
        if (c.AlreadySmooth)
            notes.Add($"{game} barely stuttered from shaders on this PC even before the compile.");
        // Only DirectX 11 on a non-AMD card compiles from game files alone; every other case also
        // used the before run's recording.
        notes.Add(c.Dx11 && vendor != GpuVendor.Amd
            ? "Compiled from the game's files."
            : "Compiled from the game's files and your before run's recording.");
        notes.Add("Frame times and this report stay on your PC unless you share the image.");
        return new(subtitle, tiles, rows, notes);
    }

    /// <summary>BelraRex's version and, when known, the graphics driver of the run.</summary>
    public static string Versions(string? driver) => $"BelraRex {AppVersion.Current}" + (driver is null ? "" : "  ·  driver " + driver);

    /// <summary>
    /// The line under the report: play time, the same PC, the resolution when both runs share it,
    /// and the graphics card.
    /// </summary>
    public static string Footer(BeforeAfterResult r, string? gpu)
    {
        var (before, after) = PlayMinutes(r.Compare);
        // The resolution is shown only when both runs have one and it is the same; the first word
        // of the swap chain is taken as the size.
        var size = Size(r.Before.SwapChain) is { } ds && ds == Size(r.After.SwapChain) ? ds : null;
        return string.Join("  ·  ", new[] { before == after ? $"{before} min of play each" : $"{before} and {after} min of play",
            "same PC", size, gpu }.OfType<string>());
    }

    private static string? Size(string? swapChain) => swapChain?.Split(' ')[0].Replace('x', '×');

    /// <summary>M:SS for a play clock.</summary>
    public static string Clock(double seconds) => $"{(int)(seconds / 60)}:{(int)seconds % 60:00}";

    /// <summary>
    /// X's own "Post to X" address, the image added in the composer once it is saved.
    /// </summary>
    public static string PostOnX(string shareText) =>
        "https://x.com/intent/post?text=" + Uri.EscapeDataString(WithoutLink(shareText))
            + "&url=" + Uri.EscapeDataString(Link);

    /// <summary>
    /// Reddit's submit form with the share text as the title and the site as the body.
    /// </summary>
    public static string PostOnReddit(string shareText) =>
        "https://www.reddit.com/submit?selftext=true&title=" + Uri.EscapeDataString(WithoutLink(shareText))
            + "&text=" + Uri.EscapeDataString(Link);

    private static string WithoutLink(string text)
    {
        text = text.TrimEnd();
        // Both the full link and the bare domain that ShareText appends are removed, because the
        // post links pass the link separately.
        foreach (var ending in new[] { Link, "stutterfix.example" })
            if (text.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
                return text[..^ending.Length].TrimEnd();
        return text;
    }

    /// <summary>The file name the panel suggests for the saved image.</summary>
    public static string ImageName(string game) =>
        string.Join(" ", (game + " before and after").Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries)).Trim();

    private static string Rt(CreateStats c) => $"{c.StateObjectsReady:N0} of {c.StateObjectsReady + c.StateObjectsCompiled:N0}";

    /// <summary>
    /// <see cref="CreateStats.ReadyShare"/> as a whole percent, or a dash when there is none.
    /// </summary>
    private static string Pct(double? share) => share is { } s ? $"{s * 100:0}%" : "—";

    /// <summary>
    /// A worst of 0 or less reads "none", and a second or more switches to seconds, so 1250 reads
    /// "1.3 s".
    /// </summary>
    private static string Ms(double ms) => ms <= 0 ? "none" : ms >= 1000 ? $"{ms / 1000:0.0} s" : $"{ms:0} ms";
}
