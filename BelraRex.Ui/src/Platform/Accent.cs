using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Microsoft.Win32;

namespace BelraRex.Ui.Platform;

static class Accent {
    // Light3 .. Dark3, in the order the system palette stores them.
    static readonly string[] Keys = ["SystemAccentColorLight3", "SystemAccentColorLight2", "SystemAccentColorLight1",
        "SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3"];

    /// <summary>Use the Windows accent in place of the theme's, and follow it when colors change at runtime.</summary>
    public static void Follow(Application app) {
        // Off Windows the theme's own accent stays.
        if (!OperatingSystem.IsWindows()) return;
        // Applied once now, since ColorValuesChanged only fires on later changes.
        Apply(app);
        app.PlatformSettings?.ColorValuesChanged += (_, _) => Apply(app);
    }

    static void Apply(Application app) {
        // The accent shades are stored as 4-byte entries under the Explorer accent key.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Accent", "AccentPalette", null) is not byte[] palette || palette.Length < 7 * 4) return;
        // Only the first three bytes of each entry are read as red, green and blue; the fourth is
        // ignored.
        for (var i = 0; i < Keys.Length; i++)
            app.Resources[Keys[i]] = Color.FromRgb(palette[i * 4], palette[i * 4 + 1], palette[i * 4 + 2]);
    }
}
