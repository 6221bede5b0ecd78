namespace BelraRex.Core.Games;

/// <summary>
/// One game the user added by hand. <paramref name="Exe"/> is the game's executable,
/// <paramref name="InstallDir"/> its install folder, <paramref name="Name"/> its display name,
/// and <paramref name="Confirmed"/> tells whether the entry has been confirmed (false by default).
/// </summary>
public sealed record ManualEntry(string Exe, string InstallDir, string Name, bool Confirmed = false);
