/*
 * Runs the command line end to end through ProgramRun over a temporary home holding a made-up
 * Steam library. Exit code 0 means success, 1 means a failed lookup or a missing blob, and 2 means
 * a usage error. Rehydrate reads a hash-only PSO database, fetches each referenced blob it lacks
 * from the game's files, and writes a full database.
 */
using System.Security.Cryptography;
using BelraRex.Core.Planning;
using BelraRex.Tests.Core;
using BelraRex.Tests.Readers;
using BelraRex.Tests.Ui;

namespace BelraRex.Tests.Cli;

/// <summary>The CLI as the program runs it (<c>--cli &lt;command&gt;</c>) over a made-up home with a Steam library.</summary>
public sealed class CliTests
{
    /// <summary>
    /// Puts "--cli" in front of the command, as the program expects, and returns the exit code with
    /// the captured stdout and stderr.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args) => ProgramRun.Main(["--cli", .. args]);

    /// <summary>A Steam library with game 100 (no engine BelraRex reads) and game 200 (Source 2).</summary>
    private static void Steam(TempHome home)
    {
        MadeUpSteam.Games(home, "100", "200");
        Installs.Source2(MadeUpSteam.Folder(home, "200"));
    }

    /// <summary>
    /// The hex SHA-1 that the PSO database uses as a blob's key.
    /// </summary>
    private static string Sha1(byte[] b) => PsoDb.Hex(SHA1.HashData(b));

    [Fact]
    public void StatusPrintsAScannedGamesStateFoundByIdOrName()
    {
        using var home = new TempHome();
        Steam(home);

        var run = Run("status", "steam:200");
        Assert.Equal(0, run.Code);
        Assert.Contains("Game 200 (steam:200)", run.Out);
        Assert.Contains("status:     Ready", run.Out);
        Assert.Contains("engine:     Source 2", run.Out);

        // A name given as several arguments ("game", "100") is joined back into one before the
        // lookup.
        var byName = Run("status", "game", "100");
        Assert.Equal(0, byName.Code);
        Assert.Contains("Game 100 (steam:100)", byName.Out);
        Assert.Contains("Unsupported — BelraRex doesn't read this game's engine", byName.Out);
    }

    [Fact]
    public void AnUnknownGameAMissingArgumentOrCommandFailWithAMessage()
    {
        using var home = new TempHome();
        Steam(home);

        // An unknown id fails with exit code 1, writes only to stderr, and leaves stdout empty.
        var unknown = Run("status", "steam:999");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("no game steam:999", unknown.Err);
        Assert.Empty(unknown.Out);

        // Missing arguments, and a run with no command at all, are usage errors and give exit code
        // 2.
        var missing = Run("status");
        Assert.Equal(2, missing.Code);
        Assert.Contains("status needs a game", missing.Err);

        var rehydrate = Run("rehydrate", "in.db");
        Assert.Equal(2, rehydrate.Code);
        Assert.Contains("rehydrate needs", rehydrate.Err);

        var none = Run();
        Assert.Equal(2, none.Code);
        Assert.Contains("usage: BelraRex --cli status <game>", none.Err);
    }

    [Fact]
    public void APreReleaseWithoutItsPassRefusesBeforeAnyScan()
    {
        using var home = new TempHome();
        Steam(home);

        // Calls App.RunCli directly so preRelease can be forced on.
        var run = ProgramRun.Of(() => BelraRex.Ui.App.RunCli(["--cli", "status", "steam:200"], preRelease: true)!.Value);

        Assert.Equal((1, ""), (run.Code, run.Out));
        Assert.Equal(BelraRex.Core.App.AlphaGate.Cli, run.Err.Trim());
        // The gate refuses before the scan starts, so nothing at all is written to the data
        // folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(home.Data));
    }

    [Fact]
    public void RehydrateWritesTheDatabaseWithTheBlobsReadFromTheGame()
    {
        using var home = new TempHome();
        Steam(home);
        var rs = new byte[] { 1, 2, 3 };
        var (vs, ps) = (Sha1(Installs.Vs11), Sha1(Installs.Ps11));
        // A PSO record that references three blobs: the root signature rs plus the vertex and
        // pixel shaders. Only rs is written into the input database as a blob, so the other two
        // must come from the game.
        var pso = new PsoDb.Rec('S', PsoDb.Stream(Sha1(rs), new Dictionary<int, string> { [1] = vs, [2] = ps },
            [new("POSITION", 0, 6, uint.MaxValue, 0, 0, 0)], 3, [28], 0, null, -1, null, null, null));
        var input = Path.Combine(home.Root, "hashonly.db");
        using (var f = File.Create(input))
        {
            PsoDb.WriteBlob(f, Sha1(rs), rs);
            PsoDb.Write(f, pso.Tag, pso.Payload);
        }
        var output = Path.Combine(home.Root, "out", "full.db");

        var run = Run("rehydrate", input, output, "steam:200");

        Assert.Equal(0, run.Code);
        // 3 referenced = 1 (rs, already in the input) + 2 (vs and ps, read from the installed
        // game).
        Assert.Contains("3 blobs referenced, 1 already in the database, 2 read from Game 200", run.Out);
        var records = PsoDb.Read(output).ToList();
        // The output puts all three blob records (B) before the PSO record (S) that uses them.
        Assert.Equal("BBBS", string.Concat(records.Select(r => r.Tag)));
        // A blob payload is the 20-byte SHA-1 followed by the bytes. The vertex shader's bytes
        // therefore start at index 20 and match the game's file.
        Assert.Equal(Installs.Vs11, records.Single(r => r.Tag == 'B' && PsoDb.Hex(r.Payload.AsSpan(0, 20)) == vs).Payload[20..]);
        Assert.Equal(pso.Key, records[^1].Key);
    }

    [Fact]
    public void RehydrateFailsWhenAReferencedBlobIsNotInTheGame()
    {
        using var home = new TempHome();
        Steam(home);
        var cs = Sha1([9]);
        var input = Path.Combine(home.Root, "hashonly.db");
        using (var f = File.Create(input))
        {
            PsoDb.WriteBlob(f, Sha1([1]), [1]);
            // The compute record references one blob that is present and one hash (cs) that
            // neither the database nor the game holds.
            PsoDb.Write(f, 'C', PsoDb.Compute(Sha1([1]), cs));
        }

        var run = Run("rehydrate", input, Path.Combine(home.Root, "full.db"), "Game 200");

        Assert.Equal(1, run.Code);
        // Each missing hash is listed on stdout, the summary count goes to stderr, and the exit
        // code is 1.
        Assert.Contains("not found: " + cs, run.Out);
        Assert.Contains("1 blobs not found in Game 200", run.Err);
    }
}
