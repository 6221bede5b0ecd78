using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelraRex.Core;
using BelraRex.Core.App;
using Format = BelraRex.Core.App.Format;
using BelraRex.Core.Vendors;

namespace BelraRex.Ui.Models;

/// <summary>
/// View model for the cache page. Reads happen off the UI thread through a BackgroundRead; every
/// displayed property is computed from the last result stored by Show.
/// </summary>
public sealed class CacheVm : Bindable
{
    /// <summary>
    /// The note on where the caches are kept, for the page's explanation, as the platform gives it.
    /// </summary>
    public string CacheFolderNote => Host.Platform.CacheFolderNote;

    public CacheVm()
    {
        // The DXC byte count is read only when the vendor backend is an AmdBackend; for any other
        // vendor it stays null and the warning falls back to the driver's reported usage.
        cache = new BackgroundRead<(CacheInventory Inventory, CacheUsage Usage, CacheLimit Limit, long? DxcBytes, long? Fullest)>("Cache page",
            () => (Host.Core.CacheInventory(), Host.Core.Vendor.GetCacheUsage(), Host.Core.Vendor.GetCacheLimit(),
                   (Host.Core.Vendor as AmdBackend)?.AppCache.DxcBytes(), LibraryVm.Fullest()),
            Show);
        Refresh();
    }

    // Recomputed by BackgroundRead, then shown by Show.  The games the read was done with are
    // kept, so adding or removing a game reads again.
    private CacheInventory read;
    private readonly BackgroundRead<(CacheInventory Inventory, CacheUsage Usage, CacheLimit Limit, long? DxcBytes, long? Fullest)> cache;
    private HashSet<string> games = new();
    private string split = "";

    public void Refresh()
    {
        // The game ids are taken at request time, so GamesChanged compares against the set the
        // pending or last read was made with.
        games = Host.Core.Games.Select(g => g.Game.Id).ToHashSet();
        cache.Request();
    }

    // Reads again when a game was added or removed since the last read.
    public void GamesChanged()
    {
        // SetEquals ignores order and duplicates, so reordering the games list does not cause a
        // new read.
        if (!games.SetEquals(Host.Core.Games.Select(g => g.Game.Id)))
        {
            Refresh();
        }
    }

    public CacheInventory? Inventory => read;
    /// <summary>
    /// Until the first read completes, read is null and the page shows the reading text instead of
    /// the split.
    /// </summary>
    public string Total => read is null ? "Reading the caches…" : split;

    public string UpperNote { get; private set; }
    public string? Warning { get; private set; }
    public bool HasWarning => Warning is not null;
    /// <summary>
    /// Only true after a read that found neither folders nor groups; before the first read it is
    /// false, so the empty state is not shown while reading.
    /// </summary>
    public bool NoFolders => read is { Folders.Count: 0, Groups.Count: 0 };
    public bool Deleting { get; private set; }
    public bool CanDelete => read is not null && !Deleting;
    /// <summary>
    /// Everything(true) must return at least one item, otherwise the clear-all button stays
    /// disabled even when deleting is allowed.
    /// </summary>
    public bool CanClearEverything => CanDelete && read!.Everything(true).Count > 0;
    public string? Result { get; private set; }
    public bool HasResult => Result is not null;
    public InfoBarSeverity ResultSeverity { get; private set; }

    public async Task DeleteAsync(IReadOnlyList<CacheItem> items)
    {
        // Raised before the delete starts, so CanDelete turns false and every row's delete button
        // is disabled while it runs.
        Deleting = true;
        Result = null;
        Changed();
        try
        {
            // The deletion runs on the thread pool; only the result strings are set back on the
            // calling context after the await.
            CacheDeleteResult d = await Task.Run(() => Host.Core.DeleteCaches(items));
            Result = $"Deleted {Format.Bytes(d.Bytes)} in {d.Files} file{(d.Files == 1 ? "" : "s")}."
                + (d.Skipped.Count > 0 ? $" Skipped {d.Skipped.Count}:\n" + string.Join("\n", d.Skipped) : "");
            // A partial deletion, with any file skipped, is reported as a warning rather than a
            // success.
            ResultSeverity = d.Skipped.Count > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
        }
        catch (Exception x)
        {
            Result = $"Nothing was deleted: {x.Message}";
            ResultSeverity = InfoBarSeverity.Error;
        }
        // Reset and re-read on both success and failure, because a failed delete may still have
        // removed some files.
        Deleting = false;
        Refresh();
        Changed();
    }

    /// <summary>
    /// The bytes of cache files from before the current driver was installed.
    /// </summary>
    private long OldDriver => read?.Bytes(CacheGroupKind.OldDriver) ?? 0;
    public bool HasOldDriver => OldDriver > 0;
    public string OldDriverText => $"{Format.Bytes(OldDriver)} of cache files are from before the current driver was installed"
        + $"{(read?.DriverInstalled is { } on ? $" on {on.ToLocalTime():d}" : "")}. It hasn't used them since.";
    public string FreeText => $"Free {Format.Bytes(OldDriver)}";

    /// <summary>The old driver's cache files: every item of the old-driver groups.</summary>
    public IReadOnlyList<CacheItem> OldDriverItems => read?.Groups.Where(g => g.Kind == CacheGroupKind.OldDriver)
        .SelectMany(g => g.Items).ToList() ?? [];

    /// <summary>Each folder the caches are kept in, as a page row.</summary>
    public IReadOnlyList<CacheFolderRow> Folders => read?.Folders.Select(f =>
    {
        // With a cap, the size reads as, for example, "4.5 GB of 5 GB"; without a cap, only the
        // byte count is shown.
        string size = f.Cap is { } cap ? $"{Format.Bytes(f.Bytes)} of {Format.Bytes(cap)}" : Format.Bytes(f.Bytes);
        // The second line says what is unusual about the folder, if anything.
        string? note = f.TargetMissing ? "This folder is a link whose target is missing"
            : (f.Cap is { } c && f.Bytes >= c * 9 / 10) ? "Nearly full: the driver removes the least recently used games' caches when a game starts"
            : f.Final is not null ? $"Stored in {f.Final} through a link"
            : f.Exists ? null
            : "Not created yet";
        // The note checks run in order: a missing link target, then nearly full, then a redirected
        // folder, then a missing folder. A full folder behind a link is therefore reported as
        // full.
        return new CacheFolderRow(f.Label, f.Path, size, note);
    }).ToList() ?? [];

    public IReadOnlyList<CacheGroupRow> Groups => read?.Groups.Select(g =>
    {
        (string title, string hint) = CacheNames.Texts(g.Kind, read.DriverInstalled);
        var items = g.Items.Select(i => new CacheItemRow(
            CacheNames.Item(g.Kind, i), Format.OnDisk(i.Bytes, i.InUse), read.FoldersOf(i), i.Note, i, g.Kind,
            CanDelete && !i.Kept, g.Kind == CacheGroupKind.Compiled ? GameIcon(i) : null)).ToList();
        // Every group can expand except NvCache. The group can be deleted when deleting is allowed
        // and at least one of its items is not kept.
        return new CacheGroupRow(title, Format.OnDisk(g.Bytes, g.InUse), hint, g.Note, items, g.Kind != CacheGroupKind.NvCache, g,
            CanDelete && g.Items.Any(i => !i.Kept));
    }).ToList() ?? [];

    /// <summary>The icon of the installed game behind a compiled-shader file, for its row; null if no such game is found.</summary>
    private static object? GameIcon(CacheItem i)
        => i.GameIds.Select(id => Host.Core.Games.FirstOrDefault(g => g.Game.Id == id)).FirstOrDefault(g => g is not null)
                    is { } gs ? Host.Icons.Get(gs.Game.ExePath) : null;

    // The names the cache page binds, for the members above.
    public string Subtitle => Total;
    public string Tooltip => UpperNote;
    public bool CanClear => CanClearEverything;
    public bool HasStatus => HasResult;
    public string? StatusText => Result;
    public InfoBarSeverity StatusSeverity => ResultSeverity;
    // The page's warning bar: the cache warning.
    public bool IsBusy => HasWarning;
    public string? BusyText => Warning;
    public string FoundText => OldDriverText;
    public bool CanFreeOldDriver => CanDelete;
    public string DriverDetail => CacheFolderNote;
    public bool NoKnownLocation => NoFolders;
    public IReadOnlyList<CacheFolderRow> Locations => Folders;

    /// <summary>An icon has been read since the rows were computed: recompute them.</summary>
    public void IconsChanged() => Changed();

    /// <summary>The consequence sentence for an explicit deletion: what happens afterwards, and which games are affected.</summary>
    public static string Consequence(CacheGroupKind kind, IReadOnlyList<CacheItem> items)
    {
        string what = kind switch
        {
            CacheGroupKind.GameShader or CacheGroupKind.Compiled =>
                "These games compile their shaders again on their next compile, and stutter until then: " + string.Join(", ", items.Select(i => i.Name)) + ".",
            CacheGroupKind.OldDriver => "The current driver hasn't used these files since it was installed. Nothing needs to compile again.",
            CacheGroupKind.Advanced => "The games don't read these files.",
            CacheGroupKind.OtherGpu => "Apps that run on that GPU build their cache again as they run.",
            _ => "These apps and games build their cache again as they run, and may stutter until they have.",
        };
        // Item notes are appended after the consequence sentence, each preceded by a space; null
        // notes are dropped.
        return $"{what}{string.Concat(items.Select(i => i.Note).OfType<string>().Select(n => " " + n))} Files in use are skipped.";
    }

    private void Show((CacheInventory Inventory, CacheUsage Usage, CacheLimit Limit, long? DxcBytes, long? Fullest)
                       r)
    {
        read = r.Inventory;
        split = Format.CacheSplit(r.Usage, r.Limit, r.DxcBytes, Host.Core.WindowsCacheBytes,
                                  r.Inventory.Groups.Sum(g => g.Bytes));
        UpperNote = Format.CacheUpperNote(r.Usage);
        // With a limit set, the fullest cache on disk is what is measured against it.
        long? seen = r.Limit is { Bytes: not null } ? r.Fullest : null;
        // Measurement fallback order: the fullest cache under a limit, then the DXC bytes, then
        // the usage on disk.
        Warning = Format.CacheWarning(Host.Core.Vendor.Vendor, r.Limit, seen ?? r.DxcBytes ?? r.Usage.BytesOnDisk,
                                      seen is not null);
        Changed();
    }

    /// <summary>
    /// One group as a page row, built the same way as the rows of <see cref="Groups"/>.
    /// </summary>
    private CacheGroupRow GroupRow(CacheGroup g)
    {
        (string title, string hint) = CacheNames.Texts(g.Kind, read!.DriverInstalled);
        var items = g.Items.Select(i => new CacheItemRow(
            CacheNames.Item(g.Kind, i), Format.OnDisk(i.Bytes, i.InUse), read.FoldersOf(i), i.Note, i, g.Kind,
            CanDelete && !i.Kept, g.Kind == CacheGroupKind.Compiled ? GameIcon(i) : null)).ToList();
        return new CacheGroupRow(title, Format.OnDisk(g.Bytes, g.InUse), hint, g.Note, items, g.Kind != CacheGroupKind.NvCache, g,
            CanDelete && g.Items.Any(i => !i.Kept));
    }
}
