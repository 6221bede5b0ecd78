namespace BelraRex.Core.Warming;

// One in-flight cache warming that the caller can pause, resume or stop.
public interface IWarmRun
{
    Task<WarmResult> Completion { get; }
    void Pause();
    void Resume();
    void Stop();
}
