namespace BelraRex.Core.Games;

/// <summary>
/// Library folder bookkeeping: <paramref name="Folders"/> are library folders the user added,
/// <paramref name="Removed"/> are library folders the user removed, and <paramref name="Names"/>
/// maps library folders to display-name overrides.
/// </summary>
public sealed record AddedLibrary(
    List<string>? Folders = null,
    List<string>? Removed = null,
    Dictionary<string, string>? Names = null);
