namespace BelraRex.Core.App;

/// <summary>
/// One launcher's relationship to a dxvk.conf.
/// </summary>
/// <param name="Dir">The launcher's own directory.</param>
/// <param name="Tracked">The first line of the file it owns, where it owns one; null where the file is somebody else's, and empty where the file is gone.</param>
/// <param name="Users">Whether we have a record of this launcher pointing a launch at that file.</param>
/// <param name="Remove">True where taking it off our list would delete the file rather than only let go of it: another launcher is reaching for it, the config has gone, or the one there already is not ours.</param>
/// <param name="Chain">What the launcher's config chain loads, checked against the hashes we hold, one to a line; null where the chain is empty.</param>
/// <param name="Install">How this launcher put the mod in, as this dll has come to be reckoned around.</param>
/// <param name="Wrote">The vendor the dll the launcher's config points at identifies as, or what is in the way there, where that is something other than this dll and was the game's own.</param>
public sealed record IniOwner(
    string Dir,
    string? Tracked = null,
    bool Users = false,
    bool Remove = false,
    string? Chain = null,
    string? Install = null,
    string? Wrote = null);
