using System.Text;
using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>
/// The app's data folder: settings, one folder per game with its record, the news seen, the log.
/// Every file is written whole or not at all.
/// </summary>
public sealed class AppStore(string dir)
{
    /// <summary>Points the data folder elsewhere, for tests and development builds.</summary>
    public const string DataDirVariable = "BELRAREX_DATA_DIR";

    /// <summary>Set to 1, lets a development build use the real data folder.</summary>
    public const string AllowLiveDataVariable = "BELRAREX_ALLOW_LIVE_DATA";

    public string Dir { get; } = dir;

    /// <summary>The data folder: <see cref="DataDirVariable"/> when set, else BelraRex in the user's local app data.</summary>
    public static string DefaultDir => Moved ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BelraRex");

    /// <summary>The folder <see cref="DataDirVariable"/> moved the data to; null when the data is in its usual place.</summary>
    public static string? Moved => Environment.GetEnvironmentVariable(DataDirVariable) is { Length: > 0 } d ? Path.GetFullPath(d) : null;

    /// <summary>A portable copy: Velopack marks its folder with a .portable file next to the app's folder.</summary>
    public static bool IsPortable => File.Exists(Path.Combine(AppContext.BaseDirectory, "..", ".portable"));

    /// <summary>
    /// A development build refuses the real data folder unless <see cref="DataDirVariable"/> points
    /// elsewhere or <see cref="AllowLiveDataVariable"/> is 1.
    /// </summary>
    public static bool RefusesLiveData() =>
        Development && Moved is null && Environment.GetEnvironmentVariable(AllowLiveDataVariable) != "1";

#if DEBUG
    private const bool Development = true;
#else
    private const bool Development = false;
#endif

    /// <summary>How the data folder's JSON files are written: indented, enums by name.</summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Writes through a temporary file in the same folder and a rename, so a reader sees the old
    /// file or the new one, never part of one. <paramref name="durable"/> flushes to the disk
    /// before the rename.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes, bool durable = true)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                f.Write(bytes);
                f.Flush(durable);
            }
            File.Move(tmp, full, true);
        }
        catch
        {
            try { File.Delete(tmp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> holding the folder's lock file, which other processes honour
    /// too. Throws a TimeoutException when the lock is not had within <paramref name="wait"/>.
    /// </summary>
    public static void Locked(string dir, Action action, TimeSpan wait)
    {
        Directory.CreateDirectory(dir);
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            FileStream held;
            try { held = new FileStream(Path.Combine(dir, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(25); continue; }
            catch (IOException e) { throw new TimeoutException(dir + " stayed locked", e); }
            using (held) action();
            return;
        }
    }

    /// <summary>A game's own folder; its id made safe as a folder name.</summary>
    public string GameDir(string gameId)
    {
        var bad = Path.GetInvalidFileNameChars().Concat([':', '\\', '/']).ToHashSet();
        return Path.Combine(Dir, "games", string.Concat(gameId.Select(c => bad.Contains(c) ? '_' : c)));
    }

    private string NewsSeenFile => Path.Combine(Dir, "news-seen.json");

    /// <summary>The news and what's-new already seen; empty when nothing was saved.</summary>
    public NewsSeen LoadNewsSeen() => Load<NewsSeen>(NewsSeenFile) ?? new NewsSeen();

    public void SaveNewsSeen(NewsSeen seen) => WriteAtomic(NewsSeenFile, JsonSerializer.SerializeToUtf8Bytes(seen, Json));

    /// <summary>Null when the file is missing or unreadable.</summary>
    private static T? Load<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private string SettingsFile => Path.Combine(Dir, "settings.json");

    /// <summary>The settings saved last; null before the first save.</summary>
    public Settings? LoadSettings() => Load<Settings>(SettingsFile);

    public void SaveSettings(Settings settings) => WriteAtomic(SettingsFile, JsonSerializer.SerializeToUtf8Bytes(settings, Json));

    private string RecordFile(string gameId) => Path.Combine(GameDir(gameId), "record.json");

    /// <summary>What is kept about a game between runs; null for a game with nothing kept.</summary>
    public GameRecord? LoadGame(string gameId) => Load<GameRecord>(RecordFile(gameId));

    public void SaveGame(string gameId, GameRecord record) => WriteAtomic(RecordFile(gameId), JsonSerializer.SerializeToUtf8Bytes(record, Json));
}

/// <summary>The data folder's plain-text logs.</summary>
public static class AppStoreLog
{
    /// <summary>
    /// Appends one line to <paramref name="file"/> in <paramref name="dataDir"/>, after the local
    /// date and time ("2025-03-01 14:02:11 "). A file that has reached <paramref name="maxBytes"/>
    /// first moves to <c>file.1</c>, replacing the older one.
    /// </summary>
    public static void AppendLog(this string dataDir, string file, string line, long maxBytes)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            var path = Path.Combine(dataDir, file);
            if (File.Exists(path) && new FileInfo(path).Length >= maxBytes) File.Move(path, path + ".1", true);
            File.AppendAllText(path, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n"), Encoding.UTF8);
        }
        // A log line that can't be written is dropped: logging never stops the app.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
