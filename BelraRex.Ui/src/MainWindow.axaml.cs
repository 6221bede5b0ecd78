using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using BelraRex.Ui.Platform;

namespace BelraRex.Ui;

/// <summary>The main window: the pages on the left, the one picked on the right, the dialogs over both.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The pages there are, in the order the navigation shows them.</summary>
    private static readonly (string Key, string Glyph, string Label, Func<Control> Make)[] Pages =
    [
        ("Cache", Glyphs.Drive, "Cache", () => new CachePage()),
        ("Settings", Glyphs.Settings, "Settings", () => new SettingsPage()),
    ];

    /// <summary>The keys of the pages, in order.</summary>
    public static IEnumerable<string> PageKeys => Pages.Select(p => p.Key);

    private readonly Dictionary<string, Control> made = [];

    public MainWindow()
    {
        InitializeComponent();
        foreach (var (key, glyph, label, _) in Pages)
        {
            var icon = new TextBlock { Text = glyph, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            icon.Classes.Add("Icon");
            Nav.Items.Add(new ListBoxItem
            {
                Tag = key,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { icon, new TextBlock { Text = label } } },
            });
        }
        Restore();
        Nav.SelectedIndex = 0;
    }

    /// <summary>Shows the dialog, or null while another one is open.</summary>
    public Task<ContentDialogResult>? TryShowDialog(ContentDialog dialog) => Dialogs.TryShow(dialog);

    /// <summary>The page shown now.</summary>
    public Control? Current => Page.Content as Control;

    /// <summary>Shows a page by its key, handing it the argument.</summary>
    public void Navigate(string key, object? arg = null)
    {
        var index = Array.FindIndex(Pages, p => p.Key == key);
        if (index < 0) return;
        if (Nav.SelectedIndex != index) { next = arg; Nav.SelectedIndex = index; return; }
        Show(key, arg);
    }

    private object? next;

    private void OnNavigate(object? sender, SelectionChangedEventArgs e)
    {
        if (Nav.SelectedItem is ListBoxItem { Tag: string key }) Show(key, next);
        next = null;
    }

    private void Show(string key, object? arg)
    {
        if (!made.TryGetValue(key, out var page)) made[key] = page = Array.Find(Pages, p => p.Key == key).Make();
        Page.Content = page;
        (page as INavigable)?.NavigatedTo(arg);
    }

    // The placement is kept in the data folder's window.json; a design run keeps none.
    private static string? BoundsFile => Host.Store is { } store ? Path.Combine(store.Dir, "window.json") : null;

    private void Restore()
    {
        try
        {
            if (BoundsFile is not { } file || !File.Exists(file)) return;
            if (JsonSerializer.Deserialize<WindowBounds>(File.ReadAllBytes(file), AppStore.Json) is not { } b) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } h && WindowPlacement.Restore(h.Handle, b) is { } size)
                (Width, Height) = size;
            else
            {
                Position = new PixelPoint(b.Left, b.Top);
                (Width, Height) = (b.Width, b.Height);
            }
            if (b.Maximized) WindowState = WindowState.Maximized;
        }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    /// <summary>Keeps where the window is and how big, for the next start.</summary>
    public void SaveBounds()
    {
        if (BoundsFile is not { } file) return;
        try
        {
            // On Windows the normal rect comes from the placement, so a maximized window keeps its size to restore to.
            var bounds = OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } h
                ? WindowPlacement.Read(h.Handle)
                : new WindowBounds(Position.X, Position.Y, (int)Width, (int)Height, WindowState == WindowState.Maximized);
            if (bounds is not null) AppStore.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(bounds, AppStore.Json), false);
        }
        catch (IOException) { }
    }
}
