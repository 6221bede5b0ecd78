using Core = BelraRex.Core.App;

namespace BelraRex.Ui.Platform;

/// <summary>The Windows shell has no system keyring.</summary>
static class Keyring {
    /// <summary>
    /// Null tells callers there is no keyring to use here.
    /// </summary>
    public static Core.IKeyring? System() => null;
}
