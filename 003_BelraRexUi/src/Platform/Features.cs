namespace BelraRex.Ui.Platform;

using Models;

/// <summary>The operating system this shell runs on.</summary>
static class Features {
    /// <summary>
    /// Fixed for this build; each platform supplies its own Features.
    /// </summary>
    public static AppPlatform Current => AppPlatform.Windows;
}
