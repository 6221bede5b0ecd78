/*
 * Turns one release's What's new section into a ContentDialog. Each line from
 * AboutVm.WhatsNewLines becomes a wrapping LinkText whose runs carry bold, monospace or link
 * styling, stacked with extra space above emphasized lines; clicking a link opens its URI through
 * the window's launcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using Span = BelraRex.Core.App.Span;

namespace BelraRex.Ui;

// After the namespace line, so the alias wins over the namespace BelraRex.Core.
using Core = BelraRex.Core.App;

/// <summary>The "What's new" dialog: one release's notes.</summary>
public static class WhatsNewDialog {
    /// <summary>
    /// Font fallback list: the first of the two families that is installed is used.
    /// </summary>
    static readonly FontFamily Code = new("Consolas, DejaVu Sans Mono");

    /// <summary>The dialog for one release's section, headed by its version.</summary>
    public static ContentDialog Build(Core.WhatsNewSection section) {
        var content = new StackPanel { Spacing = 10 };
        foreach (var (emphasized, spans, heading) in AboutVm.WhatsNewLines(section)) {
            var body = new LinkText {
                TextWrapping = TextWrapping.Wrap,
                Margin = emphasized && content.Children.Count > 0 ? new Thickness(0, heading ? 28 : 16, 0, 0) : new Thickness(),
                Inlines = []
            };
            if (heading) {
                body[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("TextSize.16");
                body.TextDecorations = TextDecorations.Underline;
            }
            // Each line keeps its own run-to-URI map, so LinkClick finds the address of the
            // clicked run.
            var links = new Dictionary<Run, Uri>();
            foreach (var s in spans) {
                var run = new Run(s.Text);
                switch (s.Kind) {
                    case Core.SpanKind.Strong: run.FontWeight = FontWeight.Bold; break;
                    case Core.SpanKind.Code: run.FontFamily = Code; break;
                    case Core.SpanKind.Link:
                        run.Classes.Add("Link");
                        run.TextDecorations = TextDecorations.Underline;
                        run.Bind(Inline.ForegroundProperty, body.GetResourceObservable("AccentTextFillColorPrimaryBrush"));
                        links[run] = new Uri(s.Url);
                        break;
                }
                body.Inlines!.Add(run);
            }
            // The launch task is discarded, and nothing is launched while the text is not attached
            // to a top level.
            body.LinkClick += (_, run) => _ = TopLevel.GetTopLevel(body)?.Launcher.LaunchUriAsync(links[run]);
            content.Children.Add(body);
        }
        return new ContentDialog {
            Title = $"What's new in {section.Version}", Content = content, CloseButtonText = "Close",
            [!Layoutable.MaxWidthProperty] = new DynamicResourceExtension("TextFit.880"),
            ContentMaxHeight = double.PositiveInfinity, Margin = new Thickness(0, 32)
        };
    }
}
