namespace BelraRex.Core.App;

/// <summary>The crash log: <c>crash.log</c> in the data folder, one entry per failure, appended.</summary>
public static class CrashLog
{
    /// <summary>Appends the failure with its time; false when the log can't be written.</summary>
    public static bool Write(string dataDir, Exception e)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            File.AppendAllText(Path.Combine(dataDir, "crash.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}{Environment.NewLine}{e}{Environment.NewLine}{Environment.NewLine}");
            return true;
        }
        catch (Exception) { return false; }
    }
}
