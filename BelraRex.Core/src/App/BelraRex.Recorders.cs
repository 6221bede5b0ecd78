using System.Security.Cryptography;
using BelraRex.Core.Games;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core.App;

// The recorder BelraRex puts beside a game's exe: installed, removed, and kept in line with what the
// settings and the game's own choice want. Every file placed is written down in the game's record
// with its hash, so only what is still ours is ever removed.
public sealed partial class BelraRex
{
    /// <summary>The folder beside the app that holds the recorder's files.</summary>
    private static string RecorderDir => Path.Combine(AppContext.BaseDirectory, "recorder");

    /// <summary>The recorder's library, as it ships with the app.</summary>
    private static string RecorderSource => Path.Combine(RecorderDir, "belrarex_recorder.dll");

    /// <summary>Whether the first-run welcome ticks "Record in all compatible games": only where the recorder ships.</summary>
    public static bool RecorderTicked => File.Exists(RecorderSource);

    /// <summary>The library name the game loads the recorder as, the way the game page names it.</summary>
    private static string RecorderName(GameState s) =>
        !s.AgsHost ? s.Records11 ? "d3d11.dll" : Records9(s.Engine) ? "d3d9.dll" : "d3d12.dll" : "amd_ags_x64.dll";

    /// <summary>A file's SHA-256 as lowercase hex; null when it can't be read.</summary>
    private static string? Sha(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(f));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void InstallRecorder(string gameId)
    {
        if (Find(gameId) is not { } s) return;
        if (s.Engine is { } engine && VulkanPlan.IsVulkan(engine))
        {
            InstallLayer(s);
            return;
        }
        var dir = Path.GetDirectoryName(s.Game.ExePath)!;
        var target = Path.Combine(dir, RecorderName(s));
        string? failure = null;
        string? movedTo = null;
        try
        {
            var mine = Sha(RecorderSource) ?? throw new IOException("the recorder isn't part of this build");
            var r = Store.LoadGame(gameId) ?? new GameRecord();
            if (File.Exists(target) && Sha(target) != mine)
            {
                // A library of that name that isn't ours is a mod's: the recorder goes beside it only
                // when the player asked for that, and the mod's file is put back on removal.
                if (!r.RecordAlongsideMod)
                    failure = $"another {Path.GetFileName(target)} is in the game's folder (a mod)";
                else
                {
                    movedTo = target + ".belrarex-mod";
                    File.Move(target, movedTo, true);
                }
            }
            if (failure is null)
            {
                File.Copy(RecorderSource, target, true);
                Say($"recorder: placed {target}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            failure = e.Message;
        }
        Change(gameId, r =>
        {
            r.RecorderFailure = failure;
            if (failure is not null) return;
            r.RecorderExe = s.Game.ExePath;
            r.RecorderInstallDir = s.Game.InstallDir;
            r.RecorderFiles[target] = Sha(target)!;
            if (movedTo is not null) (r.RecorderMoveFrom, r.RecorderMoveTo) = (target, movedTo);
            r.RecorderGoneSince = null;
        });
        if (failure is not null) Say($"recorder: not placed in {s.Game.Name}: {failure}");
    }

    /// <summary>
    /// A Vulkan game records through the recorder's layer: a manifest for the game's key in the data
    /// folder, naming the layer's library beside the app, registered with the Vulkan loader.
    /// </summary>
    private void InstallLayer(GameState s)
    {
        string? failure = null;
        string? manifest = null, key = null;
        try
        {
            key = VulkanLayer.Key(s.Game) ?? throw new IOException("the game isn't started by Steam or a launcher the layer knows");
            (string, string)? enable = VulkanLayer.Launched(s.Game)
                ? VulkanLayer.Launcher(s.Game, out var why) ?? throw new IOException(why)
                : null;
            var dll = Path.Combine(RecorderDir, VulkanLayer.Dll);
            if (!File.Exists(dll)) throw new IOException("the recorder isn't part of this build");
            manifest = Path.Combine(Store.Dir, VulkanLayer.Folder, VulkanLayer.ManifestName(key));
            Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
            File.WriteAllText(manifest, VulkanLayer.Manifest(key, dll, enable));
            VulkanLayer.Register(manifest, s.Game);
            Say($"recorder: layer registered for {s.Game.Name}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failure = e.Message; }
        Change(s.Game.Id, r =>
        {
            r.RecorderFailure = failure;
            if (failure is not null) return;
            (r.VulkanLayer, r.VulkanLayerSha) = (manifest, Sha(manifest!));
            // Where the layer writes the game's records, for the queue to read them from.
            if (VulkanLayer.Inbox(RecorderDir, key!) is var inbox && !r.VulkanInboxes.Contains(inbox)) r.VulkanInboxes.Add(inbox);
            (r.RecorderExe, r.RecorderInstallDir) = (s.Game.ExePath, s.Game.InstallDir);
        });
    }

    public void UninstallRecorder(string gameId)
    {
        var left = Unplace(gameId, Store.LoadGame(gameId));
        if (left is not null) Say($"recorder: left in {gameId}: {left}");
    }

    /// <summary>
    /// Removes the files a record says were placed, where they are still ours, and puts back a mod's
    /// library moved aside; null when nothing stays, else why something did.
    /// </summary>
    private string? Unplace(string gameId, GameRecord? r)
    {
        if (r is null || r.RecorderFiles.Count == 0 && r.RecorderMoveTo is null && r.VulkanLayer is null) return null;
        string? left = null;
        var layerGone = false;
        if (r.VulkanLayer is { } manifest)
        {
            try
            {
                VulkanLayer.Unregister(manifest);
                if (File.Exists(manifest) && Sha(manifest) == r.VulkanLayerSha) File.Delete(manifest);
                layerGone = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left = "the layer's registration stays: " + e.Message; }
        }
        var gone = new List<string>();
        foreach (var (path, sha) in r.RecorderFiles)
        {
            try
            {
                // A file changed since it was placed belongs to whoever changed it.
                if (File.Exists(path) && Sha(path) == sha) File.Delete(path);
                gone.Add(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                left = "the game is running, or its folder can't be written";
            }
        }
        var putBack = false;
        if (left is null && r.RecorderMoveTo is { } moved && r.RecorderMoveFrom is { } from)
        {
            try
            {
                if (File.Exists(moved) && !File.Exists(from)) File.Move(moved, from);
                putBack = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left = "the mod's own file couldn't be put back: " + e.Message; }
        }
        Change(gameId, x =>
        {
            foreach (var path in gone) x.RecorderFiles.Remove(path);
            if (putBack) (x.RecorderMoveFrom, x.RecorderMoveTo) = (null, null);
            if (layerGone) (x.VulkanLayer, x.VulkanLayerSha) = (null, null);
            if (x.RecorderFiles.Count == 0 && x.VulkanLayer is null) (x.RecorderExe, x.RecorderInstallDir) = (null, null);
        });
        return left;
    }

    public void SetRecorderOverride(string gameId, RecorderOverride value)
    {
        Change(gameId, r => r.Recorder = value == RecorderOverride.Default ? null : value);
        ReconcileRecorders(gameId);
    }

    public void SetRecordAlongsideMod(string gameId, bool on)
    {
        Change(gameId, r => r.RecordAlongsideMod = on);
        ReconcileRecorders(gameId);
    }

    /// <summary>
    /// Whether a game should carry the recorder now: its own choice, else always-record or the
    /// app-wide setting; a game with anti-cheat only when the settings allow those.
    /// </summary>
    private bool RecorderWanted(GameState s) => s.RecorderOverride switch
    {
        RecorderOverride.On => true,
        RecorderOverride.Off => false,
        _ => (s.AlwaysRecord || Settings.RecordAllGames) && (!s.AnyAntiCheat || Settings.RecordAntiCheatGames),
    };

    public void ReconcileRecorders(string gameId = null)
    {
        foreach (var s in games.Where(g => gameId is null || g.Game.Id == gameId).ToList())
        {
            // A running offline session owns the game's files until it is cleaned up.
            if (Store.LoadGame(s.Game.Id)?.OfflineSession is not null) continue;
            var wanted = RecorderWanted(s) && RecorderTicked;
            if (wanted && !s.RecorderInstalled) InstallRecorder(s.Game.Id);
            else if (!wanted && s.RecorderInstalled) UninstallRecorder(s.Game.Id);
        }
    }

    /// <summary>Every game's record in the data folder, by game id.</summary>
    private IEnumerable<(string Id, GameRecord Record)> Records()
    {
        var dir = Path.Combine(Store.Dir, "games");
        if (!Directory.Exists(dir)) yield break;
        foreach (var gameDir in Directory.EnumerateDirectories(dir))
        {
            // The folder name is the id made safe; a listed game whose folder this is gives the id.
            var name = Path.GetFileName(gameDir);
            var id = games.Select(s => s.Game.Id).Concat(hidden.Select(g => g.Id))
                .FirstOrDefault(i => Path.GetFileName(Store.GameDir(i)) == name) ?? name;
            if (Store.LoadGame(id) is { } r) yield return (id, r);
        }
    }

    /// <summary>Removes the recorders this app put into games, and its Vulkan layer registrations.</summary>
    public RecorderRemovals RemoveRecorders()
    {
        var done = new List<RecorderRemoval>();
        var layers = new List<string>();
        string? vulkanLeft = null;
        foreach (var (id, r) in Records().ToList())
        {
            if (r.RecorderFiles.Count == 0 && r.RecorderMoveTo is null && r.VulkanLayer is null) continue;
            var folder = r.RecorderInstallDir ?? Path.GetDirectoryName(r.RecorderFiles.Keys.FirstOrDefault() ?? "") ?? "";
            var layer = r.VulkanLayer;
            var left = Unplace(id, r);
            if (layer is not null && Store.LoadGame(id)?.VulkanLayer is null) layers.Add(id);
            else if (layer is not null) vulkanLeft = left;
            if (r.RecorderFiles.Count > 0 || r.RecorderMoveTo is not null) done.Add(new RecorderRemoval(id, folder, left));
        }
        Say($"recorders removed from {done.Count(d => d.Left is null)} of {done.Count} games");
        return new RecorderRemovals(done, layers, vulkanLeft);
    }

    public RecorderRemovals RemoveRecordersFromAllGames(CancellationToken ct = default) => RemoveRecorders();

    /// <summary>
    /// Clears what BelraRex leaves outside its games once every recorder is gone: the log-on entries
    /// that clean offline sessions up after a crash, and with <paramref name="exePath"/> any log-on
    /// entry that starts this program.
    /// </summary>
    public static void RemoveTraces(string? exePath, Action<string> log)
    {
        var autostart = AutostartDir;
        if (!Directory.Exists(autostart)) return;
        foreach (var file in Directory.EnumerateFiles(autostart, "*.desktop"))
        {
            try
            {
                var ours = Path.GetFileName(file).StartsWith(CleanupPrefix, StringComparison.Ordinal)
                    || exePath is not null && File.ReadLines(file).Any(l => l.StartsWith("Exec=", StringComparison.Ordinal)
                        && l[5..].Trim('"').StartsWith(exePath, StringComparison.Ordinal));
                if (!ours) continue;
                File.Delete(file);
                log($"removed {file}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log($"{file} stays: {e.Message}"); }
        }
    }
}
