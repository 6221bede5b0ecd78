using System.Globalization;
using System.Runtime.InteropServices;

namespace BelraRex.Core.Warming;

/// <summary>The processes running now, each with its parent and its executable's file name.</summary>
public static class ProcessTree
{
    /// <summary>
    /// Every process as (id, parent id, name). On Linux the name is the file name of the command line's
    /// first word, so a Windows game under Wine shows as its <c>.exe</c>; the kernel's short name
    /// stands in where there is no command line.
    /// </summary>
    public static IEnumerable<(int Pid, int Parent, string Name)> Snapshot() =>
        OperatingSystem.IsWindows() ? Toolhelp() : Proc();

    private static List<(int Pid, int Parent, string Name)> Proc()
    {
        var all = new List<(int, int, string)>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)) continue;
            try
            {
                // "pid (comm) state ppid …": comm may hold spaces and parentheses, so the fields are
                // read after the last ')'.
                var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                var close = stat.LastIndexOf(')');
                var parent = int.Parse(stat[(close + 2)..].Split(' ')[1], CultureInfo.InvariantCulture);
                var argv0 = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0')[0];
                var name = argv0.Length > 0 ? argv0[(argv0.LastIndexOfAny(['/', '\\']) + 1)..]
                    : stat[(stat.IndexOf('(') + 1)..close];
                all.Add((pid, parent, name));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
                                          or ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                // Gone since the listing, or not ours to read.
            }
        }
        return all;
    }

    private static List<(int Pid, int Parent, string Name)> Toolhelp()
    {
        var all = new List<(int, int, string)>();
        var snap = CreateToolhelp32Snapshot(2 /* TH32CS_SNAPPROCESS */, 0);
        if (snap == -1) return all;
        try
        {
            var e = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (var ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                all.Add(((int)e.ProcessId, (int)e.ParentProcessId, e.ExeFile));
        }
        finally { CloseHandle(snap); }
        return all;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref ProcessEntry e);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref ProcessEntry e);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
}
