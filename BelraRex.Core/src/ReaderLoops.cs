/*
 * Shared parallel-loop settings that run on the current task scheduler and honour cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelraRex.Core;

public static class ReaderLoops
{
    /// <summary>
    /// For example, 16 cores under a 4-wide scheduler gives 4.
    /// </summary>
    public static int Width => Math.Min(Environment.ProcessorCount, TaskScheduler.Current.MaximumConcurrencyLevel);
    public static ParallelOptions Options(CancellationToken ct = default) => new()
    {
        TaskScheduler = TaskScheduler.Current,
        CancellationToken = ct,
        MaxDegreeOfParallelism = Width,
    };
}
