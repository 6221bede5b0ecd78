using System.Runtime.InteropServices;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Planning;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Ui;

// The embedded CLI: `--cli <command>` runs one command over the core on the data folder, prints
// its answer and exits without opening a window.
public sealed partial class App
{
    private const string CliUsage = "usage: BelraRex --cli status <game>\n"
        + "       BelraRex --cli rehydrate <hash-only database> <output database> <game>\n"
        + "A game is named by its id (steam:730) or its name.";

    /// <summary>The embedded CLI's exit code, or null when the arguments aren't the CLI's.</summary>
    public static int? RunCli(string[] args) => RunCli(args, AlphaGate.Needed(AppVersion.Current));

    /// <param name="preRelease">A pre-release build: the CLI runs only once the app's gate gave its pass.</param>
    internal static int? RunCli(string[] args, bool preRelease)
    {
        if (args is not ["--cli", .. var rest]) return null;
        if (preRelease && !AlphaGate.Passed(AppStore.DefaultDir))
        {
            Console.Error.WriteLine(AlphaGate.Cli);
            return 1;
        }
        // A console closed under a long run doesn't end it.
        Console.SetOut(new NoThrowWriter(Console.Out));
        Console.SetError(new NoThrowWriter(Console.Error));
        if (rest is not [var command, .. var words] || !CliCommands.All.Contains(command, StringComparer.Ordinal))
        {
            Console.Error.WriteLine((rest is [var word, ..] ? "unknown command: " + word : "no command given") + "\n" + CliUsage);
            return 2;
        }

        Outcome.Message = null;
        using var stop = new CancellationTokenSource();
        // Ctrl+C or SIGTERM stops the command at its next check; the run then says so and ends.
        PosixSignalRegistration[] signals = [.. new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }.Select(s => PosixSignalRegistration.Create(s, context =>
        {
            context.Cancel = true;
            Outcome.Message = $"{command} stopped by {context.Signal}";
            stop.Cancel();
        }))];
        SignalHandlers.All.AddRange(signals);
        try
        {
            var core = new Kernel(new AppStore(AppStore.DefaultDir)) { Log = new StderrLog() };
            return command == CliCommands.Status ? CliStatus(core, words, stop.Token) : CliRehydrate(core, words, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return 1; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Outcome.Message = $"{command} failed: {e.Message}";
            return 1;
        }
        finally
        {
            foreach (var s in signals)
            {
                SignalHandlers.All.Remove(s);
                s.Dispose();
            }
            if (Outcome.Message is { } said) Console.Error.WriteLine(said);
        }
    }

    /// <summary><c>status &lt;game&gt;</c>: the state the core gives the game after a scan.</summary>
    private static int CliStatus(Kernel core, string[] words, CancellationToken ct)
    {
        if (words.Length == 0) return Missing("status needs a game");
        var name = string.Join(' ', words);
        var s = Scanned(core, name, ct);
        if (s is null)
        {
            if (core.HiddenGames.FirstOrDefault(g => g.Id == name || string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) is { } hid)
            {
                Console.WriteLine($"{hid.Name} ({hid.Id}): hidden");
                return 0;
            }
            return NoGame(name);
        }

        Console.WriteLine($"{s.Game.Name} ({s.Game.Id})");
        Console.WriteLine($"  status:     {s.Status}" + (s.StatusReason is { } why ? " — " + why : ""));
        Console.WriteLine($"  store:      {s.Game.Store}");
        Console.WriteLine($"  folder:     {s.Game.InstallDir}");
        Console.WriteLine($"  program:    {s.Game.ExePath}");
        if (s.Engine is { } e) Console.WriteLine($"  engine:     {$"{e.Family} {e.Version}".Trim()} · {e.GraphicsApi}");
        if (s.AntiCheat != AntiCheat.None) Console.WriteLine($"  anti-cheat: {Kernel.AntiCheatName(s)}");
        if (s.ShaderCount is { } shaders) Console.WriteLine($"  shaders:    {shaders:N0}");
        if (Kernel.PlanPipelines(s) is { } pipelines) Console.WriteLine($"  planned:    {pipelines:N0} pipelines");
        if (s.WarmedAt is { } at)
            Console.WriteLine($"  compiled:   {at.ToLocalTime():g} for driver {s.WarmedDriverVersion}"
                + (Kernel.ShownPercent(s) is { } pct and < 100 ? $", {pct}% of the plan" : ""));
        if (s.CacheOnDisk is { } bytes) Console.WriteLine($"  cache:      {Format.Bytes(bytes)} on disk");
        if (s.RecorderInstalled) Console.WriteLine("  recorder:   installed");
        return 0;
    }

    /// <summary>
    /// <c>rehydrate &lt;hash-only database&gt; &lt;output database&gt; &lt;game&gt;</c>: the blobs the
    /// database references, read from the game and written with its records into the output.
    /// </summary>
    private static int CliRehydrate(Kernel core, string[] words, CancellationToken ct)
    {
        if (words is not [var db, var output, _, ..]) return Missing("rehydrate needs a hash-only database, an output database and a game");
        var name = string.Join(' ', words[2..]);
        if (Scanned(core, name, ct) is not { } s) return NoGame(name);
        if (s.Engine is not { } engine || new EngineReaders(core.Store.Dir).For(engine) is not { } reader)
            return CliFailed($"BelraRex reads no shaders of {s.Game.Name}" + (s.StatusReason is { } why ? ": " + why : ""));

        using var awake = KeepAwake.Start();
        // The count is redrawn on its line as the blobs come in.
        var shown = new Say(line => Console.Error.Write("\r  " + line));
        var r = Rehydrate.Run(db, output, s.Game, engine, reader, ct: ct,
            steps: (what, done, of) => shown.Report($"{what}: {done:N0} of {of:N0}"));
        if (r.Found > 0) Console.Error.WriteLine();
        Console.WriteLine($"{r.Referenced:N0} blobs referenced, {r.AlreadyPresent:N0} already in the database, {r.Found:N0} read from {s.Game.Name}");
        foreach (var hash in r.Missing) Console.WriteLine("  not found: " + hash);
        Console.WriteLine($"{Format.Bytes(r.OutputBytes)} written to {output}");
        return r.Complete ? 0 : CliFailed($"{r.Missing.Count:N0} blobs not found in {s.Game.Name}");
    }

    /// <summary>The scanned game of that id, else of that name (any case); null when none is.</summary>
    private static GameState? Scanned(Kernel core, string name, CancellationToken ct)
    {
        var games = core.ScanAsync(ct).GetAwaiter().GetResult();
        return games.FirstOrDefault(s => s.Game.Id == name)
            ?? games.FirstOrDefault(s => string.Equals(s.Game.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static int NoGame(string name) => CliFailed($"no game {name}: name a scanned game by its id or name");

    private static int CliFailed(string why)
    {
        Outcome.Message = why;
        return 1;
    }

    private static int Missing(string what)
    {
        Console.Error.WriteLine(what + "\n" + CliUsage);
        return 2;
    }
}
