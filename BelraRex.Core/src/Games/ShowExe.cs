using System.Diagnostics;
namespace BelraRex.Core.Games;
/// <summary>Shows a game's program in the system's own file manager, as a library so every frontend shares one implementation.</summary>
public static class ShowExe
{
    /// <summary>Selects the file in the system's file manager on Windows when it exists, or else opens its folder; false when
    /// there is no folder to open.</summary>
    public static bool Open(string exe)
    {
        // A bare file name has no directory part, and that gives false rather than opening the
        // working folder.
        var dir = System.IO.Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
            return false;
        // The handle of the started process is only disposed; the call does not wait for the file
        // manager. Start can return null, which using accepts.
        using var _ = OperatingSystem.IsWindows() && System.IO.File.Exists(exe)
            ? Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = "/select,\"" + exe + "\"" })
            : Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        return true;
    }
}
