/*
 * Shows a start-up failure message in a small fixed-size window, whether or not an Avalonia
 * application is already running. The constructor builds the warning icon, selectable message and
 * OK button; Show either runs the window in a nested dispatcher loop on the existing application
 * or starts a new application with the failure handed over through App.Failed.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BelraRex.Ui.Models;

namespace BelraRex.Ui;

/// <summary>The window that reports a failed start-up.</summary>
sealed class StartFailedWindow : Window {
    public StartFailedWindow(StartFailure failure) {
        Title = "BelraRex";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(App.Asset("app.ico")));
        // Bound to resource observables rather than read once, so the colours follow a theme
        // change while the window is open.
        this.Bind(BackgroundProperty, this.GetResourceObservable("SolidBackgroundFillColorBaseBrush"));
        this.Bind(ForegroundProperty, this.GetResourceObservable("TextFillColorPrimaryBrush"));

        var icon = new TextBlock { Text = Glyphs.Warning, FontSize = 24, VerticalAlignment = VerticalAlignment.Top };
        icon.Classes.Add("Icon");
        icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable("SystemFillColorCriticalBrush"));

        // IsDefault and IsCancel let both Enter and Escape press OK, which closes the window.
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true,
            MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Classes.Add("accent");
        ok.Click += (_, _) => Close();
        Content = new StackPanel {
            Margin = new Thickness(24), Spacing = 20,
            Children = {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = {
                    icon,
                    new SelectableTextBlock {
                        Text = failure.Text, TextWrapping = TextWrapping.Wrap,
                        [!MaxWidthProperty] = new DynamicResourceExtension("TextFit.440"),
                        VerticalAlignment = VerticalAlignment.Bottom
                    }
                } },
                ok
            } };
        Opened += (_, _) => ok.Focus();
    }

    /// <summary>Shows the start-up failure, starting an Avalonia application when none runs yet.
    /// False when even that cannot draw.</summary>
    public static bool Show(StartFailure failure) {
        // Any exception while building or running either path is reported as false.
        try {
            if (Avalonia.Application.Current is { }) {
                // An application is already running: show the window and run its loop until it closes.
                var window = new StartFailedWindow(failure);
                // The nested MainLoop returns only when this token is cancelled, which the Closed
                // handler does, so Show blocks until the user dismisses the window.
                using var closed = new CancellationTokenSource();
                window.Closed += (_, _) => closed.Cancel();
                window.Show();
                Avalonia.Threading.Dispatcher.UIThread.MainLoop(closed.Token);
                return true;
            }
            // No application yet: start one that shows the failure.
            App.Failed = failure;
            // This call blocks until the new application shuts down.
            Program.BuildAvaloniaApp().StartWithClassicDesktopLifetime([]);
            return true;
        } catch (Exception) { return false; }
    }
}
