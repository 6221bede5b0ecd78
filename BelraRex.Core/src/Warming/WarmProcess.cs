using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BelraRex.Core.Warming;

/// <summary>
/// The warming child as a process: <c>belrarex_warm --warm --json</c> started in the work folder,
/// with <c>--vulkan</c> to replay the folder's Vulkan pipelines and <c>--from</c> the item to
/// resume at. It is suspended and continued as a whole (NtSuspendProcess on Windows, SIGSTOP and
/// SIGCONT elsewhere).
/// </summary>
internal sealed partial class WarmProcess : IWarmProcess, IDisposable
{
    private const int SigStop = 19, SigCont = 18;
    private readonly Process _process;

    private WarmProcess(Process process)
    {
        _process = process;
        Exited = Wait();
    }

    /// <summary>Starts the child. A child that isn't there throws Win32Exception.</summary>
    public static WarmProcess Start(string exe, string workDir, WarmOptions options)
    {
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workDir,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        info.ArgumentList.Add("--warm");
        info.ArgumentList.Add("--json");
        if (options.Vulkan) info.ArgumentList.Add("--vulkan");
        if (options.StartAt > 0)
        {
            info.ArgumentList.Add("--from");
            info.ArgumentList.Add(options.StartAt.ToString(CultureInfo.InvariantCulture));
        }
        return new WarmProcess(Process.Start(info) ?? throw new InvalidOperationException(exe + " didn't start"));
    }

    public TextReader Output => _process.StandardOutput;

    /// <summary>The exit code once the child has exited.</summary>
    public Task<int?> Exited { get; }

    public bool HasExited => _process.HasExited;

    public void Suspend(bool suspend)
    {
        if (OperatingSystem.IsWindows())
        {
            if (suspend) NtSuspendProcess(_process.Handle);
            else NtResumeProcess(_process.Handle);
        }
        else
            kill(_process.Id, suspend ? SigStop : SigCont);
    }

    public void Kill()
    {
        try { _process.Kill(); }
        catch (InvalidOperationException) { } // exited meanwhile
    }

    public void Dispose() => _process.Dispose();

    private async Task<int?> Wait()
    {
        await _process.WaitForExitAsync().ConfigureAwait(false);
        return _process.ExitCode;
    }

    [LibraryImport("libc", SetLastError = true)]
    private static partial int kill(int pid, int signal);

    [LibraryImport("ntdll.dll")]
    private static partial int NtSuspendProcess(nint process);

    [LibraryImport("ntdll.dll")]
    private static partial int NtResumeProcess(nint process);
}
