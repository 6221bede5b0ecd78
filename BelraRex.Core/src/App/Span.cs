namespace BelraRex.Core.App;

/// <summary>
/// How a span of text is drawn.
/// </summary>
public enum SpanKind
{
    /// <summary>
    /// Ordinary text.
    /// </summary>
    Plain,
    /// <summary>
    /// Text drawn in bold.
    /// </summary>
    Bold,
    /// <summary>
    /// A link, followed in the browser.
    /// </summary>
    Link,
    /// <summary>
    /// Inline code, set in a monospace face.
    /// </summary>
    Code,
    /// <summary>
    /// The other name of Bold.
    /// </summary>
    Strong = Bold
}

/// <summary>
/// A colour-free span of text, which either front end draws with its own
/// theme.
/// </summary>
/// <param name="Text">The text exactly as written.</param>
/// <param name="Kind">How the span is drawn.</param>
/// <param name="Url">The link's address, for <see cref="SpanKind.Link"/>.</param>
public sealed record Span(string Text, SpanKind Kind = SpanKind.Plain,
    string Url = null);
