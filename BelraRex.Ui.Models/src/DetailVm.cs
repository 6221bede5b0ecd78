using BelraRex.Core;

namespace BelraRex.Ui.Models;

/// <summary>What a game's details say about its recorded frames.</summary>
public static class DetailVm
{
    /// <summary>
    /// A hitch dot's tooltip: how long the frame took, when, and what held it up. A neutral run doesn't
    /// tell compiling apart from the rest, so it names no cause.
    /// </summary>
    public static string HitchTip(Hitch h, bool neutral)
    {
        var at = h.At.TotalHours >= 1 ? h.At.ToString(@"h\:mm\:ss") : h.At.ToString(@"m\:ss");
        var line = $"{h.Ms:N0} ms at {at}";
        if (neutral) return line;
        return line + " · " + h.Cause switch
        {
            HitchCause.Shader => "compiling a shader",
            HitchCause.LoadingShaders => "loading shaders",
            HitchCause.Loading or HitchCause.LoadingRenderPass => "loading",
            HitchCause.Decompressing => "decompressing",
            HitchCause.Quitting => "quitting",
            HitchCause.Toolkit => "the game's toolkit",
            _ => "not a shader",
        };
    }
}
