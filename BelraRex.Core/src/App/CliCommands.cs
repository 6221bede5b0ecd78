namespace BelraRex.Core.App;

/// <summary>The command words of BelraRex's CLI (<c>--cli &lt;command&gt;</c>, or the cli folder's belrarex on Windows).</summary>
public static class CliCommands
{
    /// <summary><c>status &lt;game&gt;</c>: a scanned game's state.</summary>
    public const string Status = "status";

    /// <summary><c>rehydrate</c>: re-attach the blobs a hash-only database references.</summary>
    public const string Rehydrate = "rehydrate";

    public static IReadOnlyList<string> All { get; } = [Status, Rehydrate];
}
