namespace BelraRex.Core.App;

/// <summary>One comparison row: the label, the two values, and a per-row reading when one exists.</summary>
public sealed record ReportRow(string Label, string Before, string After, string? Note = null);

/// <summary>The comparison's words: the subtitle, tiles, rows and the notes beside them.</summary>
public sealed record ReportText(
    string Subtitle,
    IReadOnlyList<(string Label, string Value)> Tiles,
    IReadOnlyList<ReportRow> Rows,
    IReadOnlyList<string> Notes);
