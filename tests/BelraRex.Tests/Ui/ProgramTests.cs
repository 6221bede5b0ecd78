/*
 * Runs Program.Main in process through ProgramRun.Main, which swaps Console.Out and Console.Error
 * for string writers and restores them afterwards. The test checks the exit codes and captured
 * output of the command-line handling. Version and help, in long and short forms, print to stdout
 * and exit 0. A CLI command word or an unknown flag prints the usage to stderr and exits 2.
 */
using BelraRex.Core.App;
using static BelraRex.Tests.Ui.ProgramRun;

namespace BelraRex.Tests.Ui;

public sealed class ProgramTests
{
    [Fact]
    public void VersionAndHelpPrintAndExitZeroAndACliWordOrAnUnknownFlagExitsTwoWithTheUsage()
    {
        var version = Main("--version");
        // Stdout is trimmed because it ends with a newline, and after trimming it must be exactly
        // the version and nothing more.
        Assert.Equal((0, "1.0.0"), (version.Code, version.Out.Trim()));
        Assert.Contains(AppVersion.Current.ToString(), version.Out);
        Assert.Equal("stable", AppVersion.Current.Channel);
        Assert.Equal(0, Main("-v").Code);

        var help = Main("--help");
        Assert.Equal(0, help.Code);
        Assert.StartsWith("usage: BelraRex", help.Out);
        Assert.Equal(0, Main("-h").Code);

        // The extra argument after status does not change the outcome: the word alone decides the
        // refusal.
        var word = Main("status", "some game");
        Assert.Equal(2, word.Code);
        Assert.Contains("status is a command of BelraRex's CLI", word.Err);
        Assert.Contains("usage: BelraRex", word.Err);
        // rehydrate with no further arguments is refused in the same way.
        Assert.Equal(2, Main("rehydrate").Code);

        var unknown = Main("--bogus");
        Assert.Equal(2, unknown.Code);
        // The unknown-argument line comes first on stderr, and the usage follows it.
        Assert.StartsWith("unknown argument: --bogus", unknown.Err);
        Assert.Contains("usage: BelraRex", unknown.Err);
    }
}
