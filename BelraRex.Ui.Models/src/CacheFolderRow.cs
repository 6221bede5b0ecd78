namespace BelraRex.Ui.Models;

/// <summary>One line of the cache-folder list; HasNote tells whether it shows a note.</summary>
public sealed record CacheFolderRow(string Label, string Path, string Size, string? Note)
{
    /// <summary>
    /// Lets bindings show the note only when there is one.
    /// </summary>
    public bool HasNote => Note is not null;

    /// <summary>The name the cache page binds for <see cref="Label"/>.</summary>
    public string Title => Label;
}
