namespace BelraRex.Core.App;

/// <summary>The core of the app, behind <see cref="IBelraRex"/>.</summary>
public sealed partial class BelraRex
{
    /// <summary>Whether a game's compile ended with part of its plan left.</summary>
    public static bool IsPartlyCompiled(GameState s) => throw new NotImplementedException("step 14");

    /// <summary>The 0-100 a game shows while it compiles; null when it shows none.</summary>
    public static int? ShownPercent(GameState s) => throw new NotImplementedException("step 14");
}
