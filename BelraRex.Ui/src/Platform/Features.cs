namespace BelraRex.Ui.Platform;

using System.IO;
using Models;

/// <summary>The operating system this shell runs on.</summary>
static class Features {
    /// <summary>
    /// The platform this build runs on; Linux offers Steam's note when Steam is installed.
    /// </summary>
    public static AppPlatform Current => OperatingSystem.IsWindows() ? AppPlatform.Windows
        : AppPlatform.Linux(() => Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam")));
}
