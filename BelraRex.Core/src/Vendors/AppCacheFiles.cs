using System.Runtime.InteropServices;
using BelraRex.Core.Warming;

namespace BelraRex.Core.Vendors;

/// <summary>
/// What the driver-cache folders share: listing, deleting, and which running process has their
/// files open (<c>/proc/*/fd</c> on Linux, the Restart Manager on Windows).
/// </summary>
public static class AppCacheFiles
{
    /// <summary>The keys of those files that a running process with this executable name has open.</summary>
    public static IReadOnlySet<string> KeysOpenBy(string exeFileName, IEnumerable<(string Path, string Key)> files)
    {
        var name = Path.GetFileName(exeFileName);
        var pids = ProcessTree.Snapshot().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(p => (nuint)p.Pid).ToHashSet();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // No such process: nothing is open, and no file is looked at.
        if (pids.Count == 0) return keys;
        if (OperatingSystem.IsWindows())
        {
            foreach (var (path, key) in files)
                if (!keys.Contains(key) && ProcessesUsing(path).Any(pids.Contains)) keys.Add(key);
        }
        else
        {
            var open = pids.SelectMany(p => OpenFiles((int)p)).ToHashSet(StringComparer.Ordinal);
            foreach (var (path, key) in files)
                if (open.Contains(Path.GetFullPath(path))) keys.Add(key);
        }
        return keys;
    }

    /// <summary>
    /// Deletes the files that still exist; one that can't be deleted is left, its path added to
    /// <paramref name="skipped"/>. Returns how many were deleted.
    /// </summary>
    public static int DeleteAll(IReadOnlyList<FileInfo> files, ICollection<string>? skipped = null)
    {
        var n = 0;
        foreach (var f in files)
        {
            if (!File.Exists(f.FullName)) continue;
            try { File.Delete(f.FullName); n++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped?.Add(f.FullName); }
        }
        return n;
    }

    /// <summary>Whether the folder exists and can be listed.</summary>
    public static bool Readable(string dir)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(dir).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// The files with one of these extensions anywhere under a Vulkan cache folder, keyed by their path
    /// below it without the extension ('/'-joined), so a set's <c>.toc</c> and <c>.bin</c> share a key.
    /// None where there is no folder or it can't be read.
    /// </summary>
    public static IEnumerable<(string Path, string Key)> VulkanFiles(string? dir, string[] extensions)
    {
        if (dir is null || !Readable(dir)) return [];
        var options = new EnumerationOptions
        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        return Directory.EnumerateFiles(dir, "*", options)
            .Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(f => (f, Path.ChangeExtension(Path.GetRelativePath(dir, f), null).Replace('\\', '/')));
    }

    /// <summary>The ids of the processes that have this file open.</summary>
    public static IReadOnlyCollection<nuint> ProcessesUsing(string path)
    {
        if (OperatingSystem.IsWindows()) return RestartManager(path);
        var full = Path.GetFullPath(path);
        return ProcessTree.Snapshot().Where(p => OpenFiles(p.Pid).Contains(full)).Select(p => (nuint)p.Pid).ToList();
    }

    /// <summary>What a Linux process's file descriptors point at; nothing where they can't be read.</summary>
    private static IEnumerable<string> OpenFiles(int pid)
    {
        try
        {
            return Directory.EnumerateFiles($"/proc/{pid}/fd").Select(fd => new FileInfo(fd).LinkTarget).OfType<string>().ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static List<nuint> RestartManager(string path)
    {
        var pids = new List<nuint>();
        if (RmStartSession(out var session, 0, new char[33]) != 0) return pids;
        try
        {
            if (RmRegisterResources(session, 1, [path], 0, null, 0, null) != 0) return pids;
            uint count = 0;
            // The first call tells how many there are (ERROR_MORE_DATA); the second fills them in.
            var rc = RmGetList(session, out var needed, ref count, null, out _);
            if (rc == 234 && needed > 0)
            {
                var info = new ProcessInfo[needed];
                count = needed;
                rc = RmGetList(session, out _, ref count, info, out _);
                if (rc == 0) pids.AddRange(info.Take((int)count).Select(i => (nuint)i.ProcessId));
            }
        }
        finally { RmEndSession(session); }
        return pids;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public uint ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus, SessionId;
        public int Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int flags, char[] key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] names, uint apps, nint[]? unique,
        uint services, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] ProcessInfo[]? info,
        out uint reasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);
}
