namespace BelraRex.Core.App;

/// <summary>
/// One line of the What's New panel.
/// </summary>
/// <param name="Text">
/// The entry's plain text, or the section's name (in bold).
/// </param>
/// <param name="Heading">
/// True for a section's name rather than an entry.
/// </param>
/// <param name="Group">
/// True for a "### " heading of the changelog, false for a bold area
/// heading of its own line, as the pre-1.4 release notes carry under each
/// version.
/// </param>
public sealed record WhatsNewLine(string Text, bool Heading = false,
    bool Group = false);
