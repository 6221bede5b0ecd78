namespace BelraRex.Ui.Models;

/// <summary>
/// The system's shutdown and sleep, as a lock that may hold them back a little: logind's delay
/// inhibitor and its PrepareForShutdown / PrepareForSleep signals.
/// </summary>
public interface IShutdownLock
{
    /// <summary>True when a shutdown begins, false when it was called off.</summary>
    event Action<bool> PrepareForShutdown;

    /// <summary>True before the machine sleeps, false once it has woken.</summary>
    event Action<bool> PrepareForSleep;

    /// <summary>Takes a delay lock, held until disposed; null when the system refuses one.</summary>
    Task<IDisposable?> TakeAsync(string why);

    /// <summary>How long the system waits for a delay lock at most.</summary>
    TimeSpan MaxDelay { get; }
}
