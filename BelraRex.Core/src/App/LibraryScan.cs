namespace BelraRex.Core.App;

/// <summary>
/// Lets only one library scan run at a time.
/// </summary>
public sealed class LibraryScan
{
    /// <summary>
    /// Stays set after a successful scan, so Start keeps returning false until Ended(false) is
    /// called.
    /// </summary>
    private bool started;

    /// Claims the scan; false means one is already running.
    public bool Start() => !started && (started = true);
    /// The scan has ended; the flag takes the given value.
    public void Ended(bool ok) => started = ok;
}
