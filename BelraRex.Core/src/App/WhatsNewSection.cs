namespace BelraRex.Core.App;

/// <summary>
/// What changed in one version, in the plain wording of each entry's first
/// sentence, with the other operating system's lines left out.
/// </summary>
public sealed record WhatsNewSection(string Version,
    IReadOnlyList<WhatsNewLine> Lines);
