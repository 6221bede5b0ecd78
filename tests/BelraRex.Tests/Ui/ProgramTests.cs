using BelraRex.Core.App;
using BelraRex.Ui;

namespace BelraRex.Tests.Ui;

public sealed class ProgramTests
{
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        using var o = new StringWriter();
        using var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { return (Program.Main(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Fact]
    public void Version_and_help_answer_from_the_program()
    {
        var version = Run("--version");
        Assert.Equal(0, version.Code);
        Assert.Contains(AppVersion.Current.ToString(), version.Out);

        var help = Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("usage: BelraRex", help.Out);
    }

    [Fact]
    public void An_unknown_flag_exits_2_with_the_usage()
    {
        var run = Run("--no-such-flag");
        Assert.Equal(2, run.Code);
        Assert.Contains("usage: BelraRex", run.Err);
    }
}
