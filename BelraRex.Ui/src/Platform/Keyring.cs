namespace BelraRex.Ui.Platform;

using Core = BelraRex.Core.App;

/// <summary>The Windows shell has no system keyring.</summary>
static class Keyring {
    /// <summary>
    /// Null tells callers there is no keyring to use here.
    /// </summary>
    public static Core.IKeyring? System() => null;
}
