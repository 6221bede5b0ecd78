using BelraRex.Ui;

namespace BelraRex.Tests.Ui;

/// <summary>The program as started with these arguments, its console captured: (exit code, stdout, stderr).</summary>
internal static class ProgramRun
{
    public static (int Code, string Out, string Err) Main(params string[] args) => Of(() => Program.Main(args));

    /// <summary>An entry of the program run with its console captured.</summary>
    public static (int Code, string Out, string Err) Of(Func<int> run)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        using var o = new StringWriter();
        using var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { return (run(), o.ToString(), e.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }
}
