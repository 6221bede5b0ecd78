using System.Diagnostics;

namespace BelraRex.Core.App;

/// <summary>
/// This process's own memory use.
/// </summary>
public static class ProcessMemory
{
    /// <summary>The bytes this process has to itself (private bytes; on Linux, its data segment).</summary>
    public static long Private()
    {
        using var self = Process.GetCurrentProcess();
        return self.PrivateMemorySize64;
    }
}
