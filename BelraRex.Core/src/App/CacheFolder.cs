using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelraRex.Core.App;

// One cache folder on disk: what it is, where it is and how big it is.
public sealed record CacheFolder(
    string Label,
    string Path,
    bool Exists,
    string? Final,
    bool TargetMissing,
    long Bytes,
    long? Cap = null);

// Display names and explanations for the groups the cache breakdown sorts caches into.
public static class CacheNames {
    // An unattributed item whose name is an 8-digit hex key reads as an unknown app; every other item keeps its own name.
    public static string Item(CacheGroupKind kind, CacheItem i) {
        // Hex digits match in either case and the length must be exactly 8, so "1a2B3c4D"
        // qualifies while a 9-digit key or "shader01" keeps its bare name. The length test runs
        // first, so the character scan is only done on 8-character names.
        if (kind != CacheGroupKind.Unattributed || i.Name.Length != 8 || !i.Name.All(char.IsAsciiHexDigit)) return i.Name;
        // The key stays in the text after the prefix, giving "Unknown app 1a2B3c4D", so two
        // unknown apps never share a display name.
        return "Unknown app " + i.Name;
    }

    // A group's title and the line explaining it. The old-driver group names the day the current driver was installed, where it is known.
    public static (string, string) Texts(CacheGroupKind kind, DateTime? installed) => kind switch {
        CacheGroupKind.Installed => ("Installed games", "Games in your library, by the cache keys BelraRex learned for them."),
        CacheGroupKind.Uninstalled => ("Uninstalled games", "Games BelraRex compiled or saw running that aren't in your library now. Named by their exe."),
        CacheGroupKind.OldDriver => ("Old driver", $"Written before the current driver was installed{(installed is { } on ? $" on {on.ToLocalTime():d}" : "")}. It hasn't used them since."),
        CacheGroupKind.OldBuild => ("Earlier BelraRex compiles", "Left by earlier compiles. The games don't read them."),
        CacheGroupKind.OtherVendor => ("Other GPU vendor", "Caches for another brand of GPU than the one BelraRex compiles for."),
        _ => ("Other apps and games", "Desktop apps, and games BelraRex hasn't compiled or seen running. A game moves to its group once BelraRex sees it running."),
    };
}

// One file inside a cache folder.
public sealed record CacheFile(string Path, long Length, DateTime WrittenUtc, long? Used = null);
