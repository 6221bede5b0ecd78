/*
 * Shows a before-and-after comparison card for one game and exports it as a PNG file, as clipboard
 * content, or as a prefilled post. OpenAsync builds the report on a worker thread and keeps one
 * window per game id in a static registry. It reuses the window when the same two recordings are
 * asked for again and replaces it otherwise. The constructor stores the result, hooks the theme
 * and icon events, and fills the card; the Closed handler undoes all of that. Every export renders
 * the Card control through CardImage at a fixed pixel size, and failures are shown in the Status
 * bar through Tell.
 */
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using BelraRex.Core;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Pages;
using BelraRex.Ui.Platform;

namespace BelraRex.Ui;

/// <summary>The share card: before and after beside each other, as an image you can save, copy, or post.</summary>
public sealed partial class ReportWindow : Window
{
    public ReportWindow()
        => InitializeComponent();

    /// <summary>
    /// Used only by OpenAsync. Chaining to the parameterless constructor loads the XAML first, so
    /// the named controls exist before Fill writes into them. The handlers on App.Main and
    /// Host.Icons are removed again in Closed, so those sources stop calling into a closed window.
    /// </summary>
    private ReportWindow(string id, string game, BeforeAfterResult r) : this()
    {
        this.id = id;
        this.game = game;
        this.r = r;
        Title = "Before and after · " + game;
        RequestedThemeVariant = App.Main.RequestedThemeVariant;
        App.Main.PropertyChanged += FollowTheme;
        Host.Icons.Changed += ShowIcon;
        Opened += (_, _) => Fit();
        Closed += (_, _) =>
        {
            // The entry is removed only if it still points at this window, so a replacement
            // already registered under the same id is not dropped.
            if (open.GetValueOrDefault(id) == this)
                open.Remove(id);
            DialogLayer.HideOpen();
            Host.Icons.Changed -= ShowIcon;
            App.Main.PropertyChanged -= FollowTheme;
        };
        Fill();
    }

    /// <summary>
    /// Registry of open reports keyed by game id; OpenAsync adds entries and each window's Closed
    /// handler removes its own.
    /// </summary>
    private static readonly Dictionary<string, ReportWindow> open = [];

    /// <summary>The open report for the game, if any.</summary>
    public static async Task<ReportWindow?> OpenAsync(string id)
    {
        BeforeAfterResult? result;
        // Any exception from building the report becomes null, so the caller gets null and no
        // window, just as when the game is not in the list.
        try { result = await Task.Run(() => Host.Core.BeforeAfterReport(id)); }
        catch { result = null; }

        var game = Host.Core.Games.FirstOrDefault(x => x.Game.Id == id);
        if (result is null || game is null)
            return null;

        // Reopening with the same two recordings focuses what's on screen; a fresh pair gets
        // a fresh window rather than refocusing the old one.
        if (open.TryGetValue(id, out var current))
        {
            // Two results count as the same pair when both recordings have equal launch
            // timestamps; any difference closes the old window and opens a new one.
            if (current.r.Before.LaunchUnixMs == result.Before.LaunchUnixMs
                && current.r.After.LaunchUnixMs == result.After.LaunchUnixMs)
            {
                // A minimized window is restored first so that Activate brings it into view.
                if (current.WindowState == WindowState.Minimized)
                    current.WindowState = WindowState.Normal;
                current.Activate();
                return current;
            }
            current.Close();
        }

        open[id] = current = new ReportWindow(id, game.Game.Name, result);
        current.Show();
        current.Activate();
        return current;
    }

    /// <summary>Close every open report.</summary>
    public static void CloseAll()
    {
        // The values are copied first because each Close can run a Closed handler that removes its
        // entry while the loop is still going.
        foreach (var window in open.Values.ToList())
            window.Close();
    }

    /// <summary>
    /// The image size is fixed at 1200 by 675 (16:9). GraphWidth is the pixel width that Fill
    /// divides the longer play span over to get the shared scale.
    /// </summary>
    private const int ImageWidth = 1200, ImageHeight = 675, GraphWidth = 1104;

    private readonly BeforeAfterResult r;
    private readonly string id = "", game = "";
    private Comparison C => r.Compare;

    /// <summary>Follow the main window's theme, so the image comes out in colours you can trust.</summary>
    private void FollowTheme(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // Only the theme variant is copied; other property changes on the main window are ignored.
        if (e.Property == RequestedThemeVariantProperty)
            RequestedThemeVariant = App.Main.RequestedThemeVariant;
    }

    /// <summary>
    /// Give the window the height of its content, measured at the width the scroll viewer
    /// will lay it out at, and no taller than the working area of its screen.
    /// </summary>
    private void Fit()
    {
        // Measuring with unlimited height gives the content's natural height at the current client
        // width.
        Body.Measure(new Size(ClientSize.Width, double.PositiveInfinity));
        var height = Body.DesiredSize.Height;

        if (Screens.ScreenFromWindow(this) is { } screen)
        {
            var bounds = screen.WorkingArea;
            // The frame is the decoration height, FrameSize minus ClientSize, or 0 while FrameSize
            // is unknown.
            var frame = FrameSize?.Height - ClientSize.Height ?? 0;
            // WorkingArea is in physical pixels, so it is divided by Scaling. For example, 1040 px
            // at 1.25 gives 832, and minus a 32 frame the client height is capped at 800.
            height = Math.Min(height, bounds.Height / screen.Scaling - frame);

            // Keep it on the screen it opens on, and on its feet.
            var total = (int)Math.Ceiling((height + frame) * screen.Scaling);
            // For example, with Y=600, total=900 and Bottom=1040, 1500 overruns the bottom, so Y
            // moves to max(bounds.Y, 140) and is never placed above the working area.
            if (Position.Y + total > bounds.Bottom)
                Position = new PixelPoint(Position.X, Math.Max(bounds.Y, bounds.Bottom - total));
        }

        Height = height;
    }

    /// <summary>Everything that comes from the report.</summary>
    private void Fill()
    {
        Heading.Text = "Before and after · " + game;
        CardGame.Text = game.ToUpperInvariant();
        ShowIcon();

        // The report supplies the subtitle, the tiles, the detail rows and the notes; Tiles needs
        // at least three entries for the indexing below.
        var report = Core.App.BeforeAfter.Report(game, r, Host.Core.Vendor.Vendor);

        CardSub.Text = report.Subtitle;
        (LabelStutters.Text, TileStutters.Text) = report.Tiles[0];
        (LabelReady.Text, TileReady.Text) = report.Tiles[1];
        (LabelWorst.Text, TileWorst.Text) = report.Tiles[2];

        // When the comparison is DX11, both graphs are drawn neutral, the shader legend is hidden
        // and the other legend entry reads "stutter".
        var before = FrameData.Of(r.Before) with { Neutral = C.Dx11 };
        var after = FrameData.Of(r.After) with { Neutral = C.Dx11 };
        if (C.Dx11)
            (LegendShader.IsVisible, LegendOther.Text) = (false, "stutter");

        /* The span and the scale are both shared, or the two lines stop meaning what they
           say. The axis ends at the measured play. */
        var top = FrameGraph.TopFor(r.Before.Hitches.Concat(r.After.Hitches));
        // Both graphs share one scale taken from the longer play span. For example, spans of
        // 300000 and 240000 give 300 / 1104, about 0.272 per pixel, for each graph.
        var scale = Math.Max(Span(before), Span(after)) / 1000.0 / GraphWidth;
        // Draws one run over its own play window with the shared top and scale, gives the axis the
        // graph's resulting width, and labels the end with that run's play time.
        void Draw(FrameGraph graph, Grid axis, TextBlock end, FrameData d, RunStats run)
        {
            graph.Show(d, d.Play.Item1, d.Play.Item2, top, scale);
            axis.Width = graph.Width;
            end.Text = Core.App.BeforeAfter.Clock(run.PlaySeconds) + " of play";
        }
        Draw(BeforeGraph, BeforeAxis, BeforeEnd, before, C.Before);
        Draw(AfterGraph, AfterAxis, AfterEnd, after, C.After);

        // Footer reads the same setting, so the checkbox and the footer start out in agreement.
        ShowGpu.IsChecked = Host.Core.Settings.BeforeAfterShowGpu;

        // The recording it was made from is gone: there is nothing to add.
        if (BeforeAfterUi.Voided(Host.Core.Games.FirstOrDefault(g => g.Game.Id == id)?.BeforeAfter))
            RecordAgain.IsVisible = false;
        Footer();

        // Both grids are cleared before they are rebuilt. The header row goes in first at row 0,
        // through the same Row path with header styling.
        Details.Children.Clear();
        Details.RowDefinitions.Clear();
        Row(new Core.App.ReportRow("Details", "Before", "After", null), header: true);
        foreach (var row in report.Rows)
            Row(row);

        Notes.Children.Clear();
        foreach (var note in report.Notes)
            Note(note);
    }

    private void ShowIcon()
    {
        // The icon comes from the game's executable path. With no path or no icon, the coloured
        // tile with the game's initials is shown instead. This method runs again whenever
        // Host.Icons raises Changed.
        CardIcon.Source = Host.Core.Games.FirstOrDefault(g => g.Game.Id == id)?.Game.ExePath is { } exe
            ? Host.Icons.Get(exe) as IImage
            : null;
        (CardTile.Background, CardInitials.Text) = (new SolidColorBrush(GameRow.TileOf(game)),
            GameRow.InitialsOf(game));
        CardTile.IsVisible = CardIcon.Source is null;
    }

    /// <summary>
    /// Length of the play window, in the units of FrameData.Play.
    /// </summary>
    private static double Span(FrameData d)
        => d.Play.Item2 - d.Play.Item1;

    /// <summary>
    /// The GPU name and driver version are passed only while the setting is on; otherwise each gets
    /// null.
    /// </summary>
    private void Footer()
        => (CardFooter.Text, CardVersions.Text) =
            (Core.App.BeforeAfter.Footer(r, Host.Core.Settings.BeforeAfterShowGpu ? Host.Core.Vendor.Gpu.Name : null),
             Core.App.BeforeAfter.Versions(Host.Core.Settings.BeforeAfterShowGpu ? Host.Core.Vendor.Gpu.DriverVersion : null));

    private void OnShowGpu(object? sender, RoutedEventArgs e)
    {
        // The settings record is replaced as a whole, and the footer is redrawn so the next image
        // reflects the choice.
        Host.Core.Settings = Host.Core.Settings with { BeforeAfterShowGpu = ShowGpu.IsChecked == true };
        Footer();
    }

    private void Row(Core.App.ReportRow row, bool header = false)
    {
        var (property, before, after, note) = row;
        // Each call appends at index Count, so rows stack in call order. The columns are 0 to 2
        // for property, before and after, plus column 3 for a note when there is one.
        var at = Details.RowDefinitions.Count;
        Details.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var cells = new List<TextBlock> { Cell(property), Cell(before), Cell(after) };
        cells[0].TextWrapping = TextWrapping.Wrap;
        cells[2].FontWeight = FontWeight.SemiBold;
        if (note is not null)
            cells.Add(new TextBlock { Text = note, Classes = { "Caption" },
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

        for (var i = 0; i < cells.Count; i++)
        {
            Grid.SetRow(cells[i], at);
            Grid.SetColumn(cells[i], i);
            Details.Children.Add(cells[i]);
        }

        // Captures header, so all three cells of the header row get the Section class.
        TextBlock Cell(string text)
        {
            var t = new TextBlock { Text = text };
            if (header) t.Classes.Add("Section");
            return t;
        }
    }

    /// <summary>
    /// The glyph run looks up the IconFont resource with a non-null assertion, so that resource
    /// must be present in the application.
    /// </summary>
    private void Note(string text)
        => Notes.Children.Add(new TextBlock
        {
            Classes = { "Secondary" },
            TextWrapping = TextWrapping.Wrap,
            Inlines =
            [
                new Run(Glyphs.Info + "  ") { FontFamily = (FontFamily)Application.Current!.FindResource("IconFont")! },
                new Run(text),
            ],
        });

    /// <summary>The card as an image, 1200 by 675 whatever the window is doing.</summary>
    public RenderTargetBitmap CardImage()
    {
        // At 96 DPI one unit is one pixel, so the image is always 1200 by 675 whatever the window
        // size or screen scaling; the caller owns the bitmap.
        var image = new RenderTargetBitmap(new PixelSize(ImageWidth, ImageHeight), new Vector(96, 96));
        image.Render(Card);
        return image;
    }

    /// <summary>
    /// Each message replaces the previous one and makes the bar visible; the severity defaults to
    /// success.
    /// </summary>
    private void Tell(string message, InfoBarSeverity severity = InfoBarSeverity.Success)
        => (Status.Message, Status.Severity, Status.IsVisible) = (message, severity, true);

    private void OnStatusClose(object? sender, RoutedEventArgs e)
        => Status.IsVisible = false;

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = Core.App.BeforeAfter.ImageName(game),
                DefaultExtension = "png",
                SuggestedStartLocation = await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Pictures),
                FileTypeChoices = [new FilePickerFileType("PNG image") { Patterns = ["*.png"] }],
            });
            if (file is null)
                return;

            using (var image = CardImage())
            {
                await using var stream = await file.OpenWriteAsync();
                // Truncating first means that overwriting a larger existing file leaves no old
                // bytes after the new PNG.
                stream.SetLength(0);
                image.Save(stream, PngBitmapEncoderOptions.Default);
            }

            Tell("Saved " + file.Name);
        }
        catch (Exception ex)
        {
            Tell("Couldn't save the image: " + ex.Describe(), InfoBarSeverity.Error);
        }
    }

    private string? Text()
    {
        // On failure the error is shown and null is returned, which each caller treats as a reason
        // to stop or to copy without text.
        try { return Core.App.BeforeAfter.ShareText(game, C); }
        catch (Exception ex) { Tell("Couldn't make the share text: " + ex.Describe(), InfoBarSeverity.Error); return null; }
    }

    /// <summary>The image and, when there is one wanted, its text, on the clipboard in one transfer.</summary>
    private async Task<bool> CopyAsync(bool image, string? text)
    {
        try
        {
            var bitmap = image ? CardImage() : null;

            bool done;
            // The native clipboard is tried first. If it throws, the bitmap is disposed and the
            // exception goes on to the outer catch; if it succeeds, the bitmap is disposed here.
            try { done = NativeClipboard.TrySet(this, bitmap, text); }
            catch
            {
                bitmap?.Dispose();
                throw;
            }
            if (done)
            {
                bitmap?.Dispose();
                return true;
            }

            var clipboard = Clipboard ?? throw new InvalidOperationException("No clipboard");

            // Fallback path: one item carries both the bitmap and the text, so one paste can pick
            // up either.
            var item = new DataTransferItem();
            if (bitmap is not null) item.SetBitmap(bitmap);
            if (text is not null) item.Set(DataFormat.Text, text);
            var transfer = new DataTransfer();
            transfer.Add(item);

            await clipboard.SetDataAsync(transfer);
            await clipboard.FlushAsync();
            return true;
        }
        catch (Exception ex)
        {
            Tell("Couldn't copy: " + ex.Describe(), InfoBarSeverity.Error);
            return false;
        }
    }

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        // The share text is copied along with the image, as in OpenDiscord's handler; if the text
        // fails, only the image is copied.
        if (await CopyAsync(image: true, Text()))
            Tell("Image copied");
    }

    private async void OnDiscord(object? sender, RoutedEventArgs e)
    {
        if (await CopyAsync(image: true, Text()))
            Tell("Image and text copied: paste them in Discord");
    }

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        // Nothing is copied unless the share text could be built.
        if (Text() is { } text && await CopyAsync(image: false, text))
            Tell("Text copied");
    }

    private void OnX(object? sender, RoutedEventArgs e)
        => Post(Core.App.BeforeAfter.PostOnX);

    private void OnReddit(object? sender, RoutedEventArgs e)
        => Post(Core.App.BeforeAfter.PostOnReddit);

    /// <summary>Post with the image on the clipboard: the site takes the text, the paste takes the picture.</summary>
    private async void Post(Func<string, string> url)
    {
        // The image is copied without text, because url turns the share text into the post
        // address.
        if (Text() is not { } text || !await CopyAsync(image: true, null))
            return;

        try
        {
            // A false result from the launcher becomes an exception so it reaches the same error
            // message.
            if (!await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(new Uri(url(text))))
                throw new InvalidOperationException("No browser");
        }
        catch (Exception ex)
        {
            Tell("Couldn't open the browser: " + ex.Describe(), InfoBarSeverity.Error);
            return;
        }

        Tell("Paste (Ctrl+V) to add the image", InfoBarSeverity.Informational);
        App.Hint?.Invoke("The image is copied", "Press Ctrl+V in the post to add it.");
    }

    private async void OnRecordAgain(object? sender, RoutedEventArgs e)
    {
        // The dialog returns an error message or null. On success the window closes unless the
        // stage is Done; a missing game or missing BeforeAfter state also closes it.
        if (await BeforeAfterDialogs.RecordAfterAgainAsync(id, DialogLayer) is { } message)
            Tell(message, InfoBarSeverity.Error);
        else if (Host.Core.Games.FirstOrDefault(g => g.Game.Id == id)?.BeforeAfter?.Stage is not BeforeAfterStage.Done)
            Close();
    }

    private async void OnStartOver(object? sender, RoutedEventArgs e)
    {
        // Same flow as record-again, but the dialog starts the comparison over with first set to
        // true.
        if (await BeforeAfterDialogs.StartAsync(id, first: true, DialogLayer) is { } message)
            Tell(message, InfoBarSeverity.Error);
        else if (Host.Core.Games.FirstOrDefault(g => g.Game.Id == id)?.BeforeAfter?.Stage is not BeforeAfterStage.Done)
            Close();
    }

    /// <summary>
    /// The default offset is the top left.
    /// </summary>
    public void ScrollToTop() => Scroller.Offset = default;

    public void ScrollToEnd() => Scroller.ScrollToEnd();
}
