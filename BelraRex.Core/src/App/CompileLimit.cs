namespace BelraRex.Core.App;

/// <summary>
/// The cap on a game's stored shaders, in whole gigabytes, and how it lies on a
/// slider.
/// </summary>
public static class CompileLimit
{
    /// <summary>The smallest cap.</summary>
    public const int MinGb = 1;

    /// <summary>The largest cap.</summary>
    public const int MaxGb = 128;

    /// <summary>Points on the slider's own scale, 0 to Track.</summary>
    public const double Track = 1000;

    /// <summary>The click targets, in gigabytes.</summary>
    public static readonly int[] Presets = [4, 8, 16, 32, 64, 128];

    /// <summary>Clamps a value the UI or config gave to the real range.</summary>
    public static int Clamp(int gb) => Math.Clamp(gb, MinGb, MaxGb);

    /// <summary>The cap for one game: its own number, or null for the default.</summary>
    public static int? Of(int? own) => own is > 0 ? Clamp(own.Value) : null;

    /// <summary>A cap laid on the slider, on a log scale, so powers of two fall
    /// evenly and 1 to 4 GB gets as much room as 64 to 128.</summary>
    public static double TrackAt(int gb) => Math.Round(Math.Log(Clamp(gb)) / Math.Log(MaxGb) * Track);

    /// <summary>The cap at one point on the slider.</summary>
    public static int GbAt(double pos) =>
        double.IsNaN(pos)
            ? MinGb
            : Clamp((int)Math.Round(Math.Pow(MaxGb, Math.Clamp(pos, 0, Track) / Track)));
}
