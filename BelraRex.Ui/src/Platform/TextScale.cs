/*
 * Scales the app's font size resources by the Windows text scale factor. Follow applies the
 * current factor, then reapplies it on the UI thread whenever the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Windows.UI.ViewManagement;

namespace BelraRex.Ui.Platform;

// Follows the Windows text scaling setting by scaling the app's font size resources.
static class TextScale
{
    private static Dictionary<string, double>? sizes;
    private static UISettings? settings;

    // The original sizes are recorded once and each change scales from them.
    private static void Apply(double factor)
    {
        var resources = Application.Current!.Resources;
        // Filled on the first call only; a size of 14 becomes 21 at factor 1.5 and 14 again at
        // 1.0, with no compounding.
        sizes ??= resources.Keys.OfType<string>()
            .Where(k => k.StartsWith("TextSize.") || k.StartsWith("TextFit.")
                || k is "ControlContentThemeFontSize" or "ToolTipContentThemeFontSize"
                    or "ToolTipContentMaxWidth")
            .ToDictionary(k => k, k => (double)resources[k]!);
        foreach (var (key, size) in sizes) resources[key] = size * factor;
    }

    public static void Follow()
    {
        // If UISettings cannot be created or read, the sizes are left as they are.
        try
        {
            settings = new UISettings();
            Apply(settings.TextScaleFactor);
            settings.TextScaleFactorChanged += (s, _) =>
                Dispatcher.UIThread.Post(() => Apply(s.TextScaleFactor));
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or TypeLoadException) { }
    }
}
