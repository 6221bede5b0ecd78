using System.Text.RegularExpressions;
namespace BelraRex.Core.Games;
/// <summary>The games Riot's client has installed, read from the product folders it keeps under its metadata folder.</summary>
public sealed class RiotSource : IGameSource, ILeavesOut
{
    /// <summary>Its metadata folder, or null for <see cref="DefaultMetadataDir"/>.</summary>
    private string? metadataDir;
    /// <summary>What to call each installation, given its uninstall entry's name, or null to ask the operating system's own
    /// uninstall list.</summary>
    private Func<string, string?>? displayName;

    /// <summary>The directory outside a scan is never opened.</summary>
    public System.Func<string, bool> LeftOut { get; set; } = _ => false;
    public Store Store => Store.Other;

    /// <summary>Where the Riot client keeps its product folders, machine-wide.</summary>
    public static string DefaultMetadataDir => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "Riot Games", "Metadata");

    /// <inheritdoc/>
    /// <remarks>One per folder named `{title}.{version}`, other than the client's own, whose settings yaml names an install
    /// folder holding its program. A folder whose yaml can't be read or names no place is left out silently; any other failure
    /// is reported and the rest are still listed. A version other than "live" is added to the name unless the name holds it.</remarks>
    public System.Collections.Generic.IReadOnlyList<Game> Discover()
    {
        // A folder that doesn't exist means the client isn't installed, and that gives an empty
        // list rather than a failure.
        var metadata = this.metadataDir ?? DefaultMetadataDir;
        if (!System.IO.Directory.Exists(metadata))
            return System.Array.Empty<Game>();
        var found = new System.Collections.Generic.List<Game>();
        foreach (var dir in System.IO.Directory.EnumerateDirectories(metadata))
        {
            try
            {
                var entry = System.IO.Path.GetFileName(dir);
                // "valorant.live" splits into title "valorant" and version "live"; a name with a
                // second dot gives three parts and is not taken as a product folder.
                var dot = entry.Split('.');
                if (dot is not [var title, var version])        // More or fewer parts: not a product folder.
                    continue;
                if (title == "riot_client")                     // The client itself, not a game.
                    continue;
                // A title missing from Products gives (null, null), so the name falls back to the
                // title and the program is found by search.
                var name = Products.GetValueOrDefault(title);
                string root;
                string exe;
                try
                {
                    var yaml = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, entry + ".product_settings.yaml"));
                    var install = InstallPath.Match(yaml);
                    if (!install.Success || install.Groups[1].Value.Length == 0)
                        continue;                               // Can't say where it is: not installed.
                    // The install folder goes through GameFiles.DirKey before LeftOut sees it, so
                    // LeftOut is checked against the same form of the path each time.
                    root = GameFiles.DirKey(install.Groups[1].Value);
                    if (LeftOut(root))
                        continue;
                    // Only a product with a known program path is checked for that file; the
                    // others rely on FindExe alone.
                    if (name.exe != null && !System.IO.File.Exists(System.IO.Path.Combine(root, name.exe)))
                        continue;                               // Its program isn't there.
                    if (GameFiles.FindExe(root, name.exe, null) is not { } found1)
                        continue;
                    exe = found1;
                }
                catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException)
                { continue; }
                var from = this.displayName;
                // What the operating system's uninstall list calls it, and the known name or the title when it has none.
                var real = from is null ? Uninstall("Riot Game " + entry) : from("Riot Game " + entry);
                var shown = real is { } && !string.IsNullOrWhiteSpace(real) ? real.Trim() : name.name ?? title;
                // For "valorant.pbe" shown as "VALORANT", this gives "VALORANT (PBE)"; a name that
                // already holds "pbe", in any case, is left as it is.
                if (version != "live" && !shown.Contains(version, System.StringComparison.OrdinalIgnoreCase))
                    shown += " (" + version.ToUpperInvariant() + ")";
                found.Add(new Game("riot:" + entry, shown, Store.Other, root, exe, null));
            }
            catch (System.Exception e) when (e is not System.OperationCanceledException)
            {
                GameFiles.Skip("Riot Client", dir, e);
            }
        }
        return found;
    }

    /// <summary>The operating system's own name for this uninstall entry, null for none: a registry lookup on Windows, the
    /// current user's first, and always null elsewhere.</summary>
    private static string? Uninstall(string entry) => System.OperatingSystem.IsWindows()
        ? EaSource.ReadRegistry(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + entry + @"\DisplayName")
            ?? EaSource.ReadRegistry(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + entry + @"\DisplayName")
        : null;

    /// <summary>Each known product's name, by its folder's title, and its program's path under its install folder, null where
    /// the program is found by search.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string? name, string? exe)> Products = new()
    {
        ["valorant"] = ("VALORANT", null),
        ["league_of_legends"] = ("League of Legends", @"Game\League of Legends.exe"),
        ["bacon"] = ("Legends of Runeterra", null),
        ["lion"] = ("2XKO", null),
    };

    /// <summary>The `product_install_full_path` line of the settings yaml, with or without quotes.</summary>
    private static readonly Regex InstallPath = new(@"^product_install_full_path:[ \t]*[""']?(.*?)[""']?[ \t\r]*$", RegexOptions.Multiline);
}
