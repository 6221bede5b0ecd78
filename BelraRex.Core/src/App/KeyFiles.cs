using BelraRex.Core.Games;

namespace BelraRex.Core.App;

/// <summary>Marks that tell whether a file is still the one it was: its size, its write time and
/// its identity on its volume.</summary>
public static class KeyFiles
{
    /// <summary>
    /// <c>size|write time ticks</c>, and with <paramref name="withIdentity"/> <c>|identity</c>; null when
    /// the file isn't there.
    /// </summary>
    public static string? Stamp(string path, bool withIdentity)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return null;
        var stamp = $"{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        return withIdentity ? stamp + "|" + Identity(path) : stamp;
    }

    /// <summary>
    /// <c>volume/file number</c> (device and inode here), both in hex; empty when the file can't be
    /// read. Two names of one file give the same identity.
    /// </summary>
    public static string Identity(string path)
    {
        try
        {
            if (GameFiles.Identity(path)?.Id is not { } id) return "";
            // The file number is the last 8 bytes of the id, the volume the bytes before it.
            var vol = Convert.ToHexString(id.AsSpan(0, id.Length - 8)).TrimStart('0');
            return (vol.Length > 0 ? vol : "0") + "/" + Convert.ToHexString(id.AsSpan(id.Length - 8));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }
}

/// <summary>When files and folders were made.</summary>
public static class FileTimes
{
    /// <summary>When the folder was made, in UTC: its birth time where the file system keeps one,
    /// else the oldest of its change and write times.</summary>
    public static DateTime CreatedUtc(DirectoryInfo d)
    {
        if (OperatingSystem.IsWindows()) return d.CreationTimeUtc;
        return GameFiles.Stat(d.FullName, true)?.Born ?? (d.CreationTimeUtc < d.LastWriteTimeUtc ? d.CreationTimeUtc : d.LastWriteTimeUtc);
    }
}

/// <summary>What an I/O error means.</summary>
public static class IoErrors
{
    /// <summary>Whether the disk is full: Windows' ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL, or
    /// ENOSPC elsewhere.</summary>
    public static bool DiskFull(IOException e) =>
        e.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) || !OperatingSystem.IsWindows() && e.HResult == 28;
}
