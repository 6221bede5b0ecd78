/*
 * Immutable rows pair a cache item or group with its display text and flags, deriving boolean and
 * alias properties from their own fields so a view binds them directly; a group row carries its
 * item rows in Items.
 */
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

public sealed record CacheItemRow(
    string Name,
    string Size,
    IReadOnlyList<string> Folders,
    string? Note,
    CacheItem Item,
    CacheGroupKind Kind,
    bool Enabled,
    object? Icon = null)
{
    public bool NoIcon => Icon is null;
    /// <summary>
    /// True for any non-empty folder list.
    /// </summary>
    public bool HasFolder => Folders.Count > 0;
    public bool HasNote => Note is not null;
    // The names the cache page binds.
    public string? Detail => Note;
    public bool HasDetail => HasNote;
    public bool HasKnownLocation => HasFolder;
    public bool CanDelete => Enabled;
}

public sealed record CacheGroupRow(
    string Title,
    string Size,
    string Caption,
    string? Note,
    IReadOnlyList<CacheItemRow> Items,
    bool Expanded,
    CacheGroup Group,
    bool Enabled)
{
    public bool HasNote => Note is not null;
    // The names the cache page binds.
    public bool IsOpen => Expanded;
    public bool CanDelete => Enabled;
    /// <summary>
    /// Unlike CacheItemRow.Detail, which returns Note, this returns Caption.
    /// </summary>
    public string Detail => Caption;
}
