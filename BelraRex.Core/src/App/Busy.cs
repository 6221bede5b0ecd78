namespace BelraRex.Core.App;

/// <summary>
/// Whether a compile runs in any BelraRex process of this user: the compiling process holds a
/// named mutex for as long as it compiles.
/// </summary>
public static class Busy
{
    /// <summary>The mutex's name.</summary>
    public const string Name = "Local\\BelraRex.Compiling";

    /// <summary>True while some process holds it.</summary>
    public static bool IsHeld() => NamedMutex.Held(Name);
}
