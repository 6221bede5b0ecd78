using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

/// <summary>What the About and What's new views show of the changelog.</summary>
public static class AboutVm
{
    /// <summary>
    /// One release's lines as spans: a section's name is emphasized and bold, a changelog group heading
    /// is a heading too; an entry is its markdown's bold, code and links.
    /// </summary>
    public static IEnumerable<(bool Emphasized, IEnumerable<Span> Spans, bool Heading)> WhatsNewLines(WhatsNewSection section) =>
        section.Lines.Select(l => (l.Heading,
            l.Heading ? (IEnumerable<Span>)[new Span(l.Text, SpanKind.Bold)] : WhatsNew.Spans(l.Text), l.Heading && l.Group));
}
