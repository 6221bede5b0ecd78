using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

internal static class SignalHandlers
{
    // Signal registrations kept alive for the life of the process.
    public static readonly List<PosixSignalRegistration> All = [];
}

// Swallows the IOException a lost console throws on write or flush.
internal sealed class NoThrowWriter(TextWriter inner) : TextWriter
{
    public override Encoding Encoding => inner.Encoding;

    public override void Write(char value) => Try(() => inner.Write(value));

    public override void Write(string value) => Try(() => inner.Write(value));

    public override void WriteLine(string value) => Try(() => inner.WriteLine(value));

    public override void Flush() => Try(inner.Flush);

    /// <summary>
    /// Only IOException is swallowed; any other exception still reaches the caller.
    /// </summary>
    private static void Try(Action write)
    {
        try
        {
            write();
        }
        catch (IOException)
        {
        }
    }
}

// Writes each report as one indented line on stderr.
internal sealed class StderrLog : IProgress<string>
{
    public void Report(string value) => Console.Error.WriteLine("  " + value);
}

// Forwards each report to the given delegate.
internal sealed class Say(Action<string> say) : IProgress<string>
{
    public void Report(string value) => say(value);
}

// Keeps the machine from idling or sleeping until disposed.
internal sealed class KeepAwake : IDisposable
{
    private const uint EsContinuous = 0x80000000u;
    private const uint EsSystemRequired = 0x00000001u;

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint flags);

    private Process? _inhibit;

    public static KeepAwake Start()
    {
        var keepAwake = new KeepAwake();
        if (OperatingSystem.IsWindows())
        {
            // ES_CONTINUOUS makes the flag stick on this thread until changed again, so one call
            // covers the whole compile; ES_SYSTEM_REQUIRED alone would only reset the idle timer
            // once.
            SetThreadExecutionState(EsContinuous | EsSystemRequired);
        }
        else if (OperatingSystem.IsLinux())
        {
            try
            {
                // cat reads the redirected stdin and holds the inhibit lock until that stream is
                // closed.
                string[] args = ["systemd-inhibit", "--what=idle", "--mode=block", "--who=BelraRex", "--why=Compiling shaders", "cat"];
                try
                {
                    // setsid starts the inhibitor in its own session, so a Ctrl+C to the console's
                    // process group does not kill it ahead of Dispose.
                    keepAwake._inhibit = Start("setsid", args);
                }
                catch (Exception)
                {
                    // Without setsid, the inhibitor runs in the tool's session and may die with it
                    // on a terminal signal.
                    keepAwake._inhibit = Start(args[0], args[1..]);
                }
            }
            catch (Exception)
            {
                // No systemd-inhibit: sleep during the compile is then possible,
                // but the compile still runs.
            }
        }
        return keepAwake;
    }

    private static Process Start(string file, string[] args) =>
        Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;

    public void Dispose()
    {
        if (OperatingSystem.IsWindows())
        {
            SetThreadExecutionState(EsContinuous);
        }
        if (_inhibit is { } inhibit)
        {
            try
            {
                inhibit.StandardInput.Close();      // 'cat' exits on EOF and lifts the block.
                // Wait at most two seconds for the inhibitor to exit, then kill it so shutdown
                // never hangs.
                if (!inhibit.WaitForExit(2000))
                {
                    inhibit.Kill();
                }
            }
            catch (Exception)
            {
            }
            // Runs even when closing or killing threw, so the process handle is always released.
            inhibit.Dispose();
        }
    }
}

// Message describing how the run ended.
internal static class Outcome
{
    public static string? Message;
}
