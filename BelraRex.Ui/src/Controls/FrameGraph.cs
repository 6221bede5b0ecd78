using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using BelraRex.Core;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Controls;

/// <summary>The fields the renderer reads, from a captured frame or a saved session.</summary>
public sealed record FrameData(double DurationMs, double StartupMs, IReadOnlyList<float> Peaks,
                               IReadOnlyList<Hitch> Hitches, bool Neutral = false)
{
    public static FrameData Of(FrameReport f) => new(f.Duration.TotalMilliseconds, f.Startup.TotalMilliseconds, f.Peaks, f.Hitches);
    public static FrameData Of(SessionSnapshot s) => new(s.DurationMs, s.StartupMs, s.Peaks, s.Hitches);
    /// <summary>Playback starts when the game is in.</summary>
    public (double From, double To) Play => (StartupMs, Math.Max(StartupMs, DurationMs - 10000));
}

/// <summary>A frame as a band: frame time against time, hitches and what caused them. Shaded:
/// startup, loading and the render pass it bundles (muted); decompressing (warn). Dots: compiling
/// hitches (warn) where the data separates them, all other hitches muted.</summary>
public sealed class FrameGraph : UserControl
{
    FrameData? data;
    double from, to;
    double? top;
    (FrameData? D, double F, double T, double? P, double W, double H) drawn; // skip the same frame

    readonly Path loadingBand = new() { Opacity = 0.45 }, compilingBand = new() { Opacity = 0.3 };
    readonly Path otherDots = new(), shaderDots = new();
    readonly Line line50 = new() { StrokeThickness = 1, StrokeDashArray = [4, 3] };
    readonly TextBlock label50 = new() { Text = "50 ms", [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("TextSize.12"),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
    readonly Polyline times = new() { StrokeThickness = 1 };
    readonly Canvas tips = new();
    readonly Panel area;

    public FrameGraph()
    {
        Res(loadingBand, Shape.FillProperty, nameof(global::BelraRex.Ui.Theme.ControlStrongFillColorDisabledBrush));
        Res(compilingBand, Shape.FillProperty, nameof(global::BelraRex.Ui.Theme.WarnBrush));
        Res(line50, Shape.StrokeProperty, nameof(global::BelraRex.Ui.Theme.TextFillColorTertiaryBrush));
        Res(label50, TextBlock.ForegroundProperty, nameof(global::BelraRex.Ui.Theme.TextFillColorTertiaryBrush));
        Res(times, Shape.StrokeProperty, nameof(global::BelraRex.Ui.Theme.AccentFillColorDefaultBrush));
        Res(otherDots, Shape.FillProperty, nameof(global::BelraRex.Ui.Theme.TextFillColorSecondaryBrush));
        Res(shaderDots, Shape.FillProperty, nameof(global::BelraRex.Ui.Theme.WarnBrush));
        area = new Panel { Background = Brushes.Transparent, Children = { loadingBand, compilingBand, line50, label50, times, otherDots, shaderDots, tips } };
        area.SizeChanged += (_, _) => Draw();
        // The 50 ms label's offset depends on font size, so a theme font change must bypass the
        // cache and redraw.
        label50.PropertyChanged += (_, e) => { if (e.Property == TextBlock.FontSizeProperty) { drawn = default; Draw(); } };
        Content = area;
    }
    static void Res(StyledElement e, AvaloniaProperty p, string key) => e.Bind(p, e.GetResourceObservable(key));

    /// <param name="topMs">The scale top (ms) — pass one value for every graph so a stutter hill
    /// reads as a hill (they all clamp at 250). Defaults to what fits.</param>
    /// <param name="secondsPerPixel">Playback's scroll speed; the graph is that many seconds wide
    /// for the range it spans. Default: the parent fills it.</param>
    public void Show(FrameData? d, double fromMs = 0, double? toMs = null, double? topMs = null, double? secondsPerPixel = null)
    {
        // With no end given the range runs to the frame's duration, or 0 without data.
        data = d; from = fromMs; to = toMs ?? d?.DurationMs ?? 0; top = topMs;
        // Only a positive speed sets Width; e.g. 60 s at 0.1 s/px gives 600 px, with 10 px as the
        // floor.
        if (secondsPerPixel is > 0)
            Width = Math.Max(10, (to - from) / 1000 / secondsPerPixel.Value);
        Draw();
    }

    /// <summary>A scale top that fits every hill — the renderer clamps too.</summary>
    public static double TopFor(IEnumerable<Hitch> hitches) =>
        Math.Clamp(hitches.Where(x => x.Cause is HitchCause.Compiling or HitchCause.Toolkit)
                          .Select(x => x.Ms).DefaultIfEmpty(50).Max() * 1.15, 60, 250);

    void Draw()
    {
        var (w, h) = (area.Bounds.Width, area.Bounds.Height);
        // Returns without drawing when there are no samples or the area is under 10 px either way.
        if (data is not { Peaks.Count: > 0 } frame || w < 10 || h < 10) return;
        // The tuple compares the record by reference and the numbers by value, so a fresh
        // FrameData with equal fields still redraws.
        if ((frame, from, to, top, w, h) == drawn) return;
        drawn = (frame, from, to, top, w, h);
        // Floors of 1 ms keep a zero-length frame or range from dividing by zero.
        var span = Math.Max(1.0, frame.DurationMs);
        var visibleSpan = Math.Max(1, to - from);
        var n = frame.Peaks.Count;
        // Sample indices map proportionally onto the full duration; first rounds up and last
        // rounds down so only samples inside the range are drawn.
        var first = Math.Clamp((int)Math.Ceiling(from / span * n), 0, n);
        var last = Math.Clamp((int)(to / span * n), first, n);
        // At least one, so an empty range divides safely; box is then at most one per pixel.
        var over = Math.Max(1, last - first);
        var box = Math.Max(1, Math.Min((int)w, over));
        var byBox = new double[box];
        for (var i = first; i < last; i++)
            byBox[(i - first) * box / over] = Math.Max(byBox[(i - first) * box / over], frame.Peaks[i]);
        var topMs = this.top ?? TopFor(frame.Hitches);
        double X(double ms) => (ms - from) / visibleSpan * w;
        // Values above the top clamp to it; 1 px stays free at the bottom and 5 px at the top, so
        // a clamped hill still shows.
        double Y(double ms) => h - 1 - Math.Min(ms, topMs) / topMs * (h - 6);

        var pts = new AvaloniaList<Point>();
        for (var k = 0; k < box; k++)
            pts.Add(new((k + 0.5) * w / box, Y(byBox[k])));
        times.Points = pts;
        line50.StartPoint = new(0, Y(50)); line50.EndPoint = new(w, Y(50));
        // Lifts the label above the line by its line height, taken as the font size times 4/3.
        label50.Margin = new(0, Y(50) - Math.Round(label50.FontSize * 4.0 / 3), 2, 0);

        var loading = new GeometryGroup();                      // Loading, and the render pass it bundles
        void Band(GeometryGroup g, double l, double r)
        {
            l = Math.Max(0, l); r = Math.Min(w, r);
            if (r > l) g.Children.Add(new RectangleGeometry(new(l, 0, r - l, h)));
        }
        Band(loading, X(0), X(frame.StartupMs));                // startup, before play
        GeometryGroup otherGeo = new(), compGeo = new(), shaderGeo = new();
        // Tooltip targets are rebuilt on each draw, so old hits never linger.
        tips.Children.Clear();
        foreach (var h2 in frame.Hitches)
        {
            var ms = h2.At.TotalMilliseconds;
            // Skips hitches that end before the range or start after it, so one overlapping an
            // edge still draws.
            if (ms + h2.Ms < from || ms > to) continue;
            if (h2.Cause is HitchCause.Loading or HitchCause.LoadingRenderPass or HitchCause.Decompressing)
            {
                // Bands are at least 2 px wide so short loads stay visible.
                Band(h2.Cause == HitchCause.Decompressing ? compGeo : loading, X(ms), X(ms) + Math.Max(2, h2.Ms / visibleSpan * w));
                continue;
            }
            var p = new Point(X(ms), Y(h2.Ms));
            // a neutral run doesn't separate compiling from the rest
            (h2.Cause == HitchCause.Compiling && !frame.Neutral ? shaderGeo : otherGeo)
                .Children.Add(new EllipseGeometry { Center = p, RadiusX = 3.5, RadiusY = 3.5 });
            // A transparent 14 px hit target centred on the 3.5 px dot makes the tooltip easy to
            // reach.
            var dot = new Rectangle { Width = 14, Height = 14, Fill = Brushes.Transparent };
            ToolTip.SetTip(dot, DetailVm.HitchTip(h2, frame.Neutral));
            Canvas.SetLeft(dot, p.X - 7); Canvas.SetTop(dot, p.Y - 7);
            tips.Children.Add(dot);
        }
        (loadingBand.Data, compilingBand.Data, shaderDots.Data, otherDots.Data) =
            (loading, compGeo, shaderGeo, otherGeo);
    }
}
