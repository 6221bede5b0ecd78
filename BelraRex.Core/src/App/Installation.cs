namespace BelraRex.Core.App;

/// <summary>Where the installed copy is, as against this running one.</summary>
public static class Installation
{
    /// <summary>
    /// The folder of the installed copy when this exe runs from somewhere else (a development
    /// build beside an installed one); null when this is the installed copy or none is installed.
    /// Velopack's hooks belong to the installed copy only.
    /// </summary>
    public static string? ThisElsewhere
    {
        get
        {
            // Velopack installs per user under %LocalAppData%\BelraRex\current on Windows; other
            // systems install through their packages, which have no such second copy.
            if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return null;
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelraRex", "current");
            return Directory.Exists(installed)
                && !Path.GetFullPath(exe).StartsWith(installed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? installed : null;
        }
    }
}
