using System.Buffers.Binary;
using System.Text;
namespace BelraRex.Core.Games;
/// <summary>One entry in an account's `config/shortcuts.vdf`.</summary>
/// <param name="AppId">The client's id for it, the high bit always set.</param>
/// <param name="Name">Its name, trimmed.</param>
/// <param name="Exe">Its program, without surrounding quotes.</param>
/// <param name="StartDir">Its start folder, without surrounding quotes.</param>
/// <param name="LaunchOptions">Its launch options, as written.</param>
public sealed record SteamShortcut(uint AppId, string Name, string Exe, string StartDir, string LaunchOptions);

/// <summary>The shortcuts to games that were added to the Steam client's library by hand, read from each account's
/// `shortcuts.vdf`.</summary>
public static class SteamShortcuts
{
    /// <summary>What every shortcut's game id starts with, before its appid.</summary>
    public const string IdPrefix = "steam-shortcut:";

    /// <summary>The biggest file it will read.</summary>
    internal const int MaxBytes = 16 << 20;
    /// <summary>The most shortcuts a file may hold.</summary>
    internal const int MaxShortcuts = 64 << 10;
    /// <summary>The deepest nesting of objects a file may hold.</summary>
    internal const int MaxDepth = 32;
    /// <summary>The longest string a file may hold.</summary>
    internal const int MaxString = 64 << 10;

    /// <summary>The binary VDF value types read here.</summary>
    private const byte KvObject = 0x00;
    private const byte KvString = 0x01;
    private const byte KvInt = 0x02;
    private const byte KvEnd = 0x08;

    /// <summary>
    /// For app 2147483649 this gives "steam-shortcut:2147483649", and AppId turns that back into
    /// the same number.
    /// </summary>
    public static string IdOf(uint app) => IdPrefix + app.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The appid a shortcut's game id names, or null when it isn't one.</summary>
    public static System.Nullable<uint> AppId(string gameId)
    {
        if (!gameId.StartsWith(IdPrefix, System.StringComparison.Ordinal))
            return null;
        // NumberStyles.None refuses a sign, spaces and separators, so only plain digits after the
        // prefix are taken, and only when the high bit is set.
        return uint.TryParse(gameId.AsSpan(IdPrefix.Length), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var app) && IsShortcut(app) ? app : null;
    }

    public static bool Is(string gameId) => AppId(gameId) is not null;

    /// <summary>Whether the bit the client sets on every shortcut's id is set.</summary>
    internal static bool IsShortcut(uint app) => (app & 0x8000_0000) != 0;

    /// <summary>The 64-bit game id Steam files a shortcut under: the appid in the high half, and the shortcut type bit.</summary>
    public static ulong GameId(uint app) => ((ulong)app << 32) | (1ul << 25);

    /// <summary>Every shortcut in every account here, once by appid: the most recent account's first, then the rest by id.
    /// <paramref name="skipped"/> is told about each file that couldn't be read.</summary>
    public static System.Collections.Generic.List<SteamShortcut> All(string steamRoot, System.Action<string>? skipped = null)
    {
        var all = new System.Collections.Generic.List<SteamShortcut>();
        var seen = new System.Collections.Generic.HashSet<uint>();
        foreach (var path in Files(steamRoot))
        {  // One that won't read is said and left out: every other one still lists.
            var items = Read(path, out var why);
            if (items is not null)
            {
                foreach (var s in items)
                    if (seen.Add(s.AppId))
                        all.Add(s);
            }
            else if (why is not null && skipped is not null)
                skipped(path + " skipped: " + why);
        }
        return all;
    }

    /// <returns>The one shortcut by that appid, reading the accounts as `All` does, or null.</returns>
    public static SteamShortcut? Find(string steamRoot, uint app) => All(steamRoot).FirstOrDefault(s => s.AppId == app);

    /// <summary>The accounts' `config/shortcuts.vdf` files that exist: the client's most recent account first, then the rest by id.</summary>
    private static System.Collections.Generic.IEnumerable<string> Files(string root)
    {
        System.Collections.Generic.List<uint> ids;
        uint? recent;
        try
        {
            // When a lookup fails here, no files are listed at all, not just part of them.
            recent = SteamSource.RecentAccount(root);
            var userdata = System.IO.Path.Combine(root, "userdata");
            ids = System.IO.Directory.Exists(userdata)
                ? System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.IO.Directory.EnumerateDirectories(userdata),
                    d => uint.TryParse(System.IO.Path.GetFileName(d), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : (uint?)null), id => id is not null).Select(id => id!.Value).ToList()
                : new System.Collections.Generic.List<uint>();
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { return System.Array.Empty<string>(); }
        // OrderByDescending on a bool puts true first, so the recent account leads and ThenBy
        // orders the rest by number; with no recent account, all are ordered by number.
        return System.Linq.Enumerable.Select(System.Linq.Enumerable.ThenBy(
            System.Linq.Enumerable.OrderByDescending(ids, a => a == recent), a => a),
            a => System.IO.Path.Combine(root, "userdata", a.ToString(System.Globalization.CultureInfo.InvariantCulture), "config", "shortcuts.vdf"))
            .Where(System.IO.File.Exists).ToList();
    }

    /// <summary>Every shortcut the file holds, or null with the reason why (no reason when the file is gone).</summary>
    internal static System.Collections.Generic.List<SteamShortcut>? Read(string path, out string? error)
    {
        error = null;
        try
        {
            // A null from OpenRegular means the path is something other than a plain file, so it
            // is reported and not opened.
            using var f = GameFiles.OpenRegular(path);
            if (f is null) { error = "not a regular file"; return null; }
            return Read(f, out error);
        }
        catch (System.IO.FileNotFoundException) { return null; }                    // Gone between the listing and the open: no file there.
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { error = e.Message; return null; }
    }

    /// <summary>Every shortcut the stream holds, or null with the reason why: one longer than `MaxBytes` isn't read at all.</summary>
    internal static System.Collections.Generic.List<SteamShortcut>? Read(System.IO.Stream f, out string? error)
    {
        error = null;
        // Length is checked before the allocation, so an oversized file never gets a buffer.
        var length = f.Length;
        if (length > MaxBytes) { error = "larger than " + (MaxBytes >> 20) + " MB"; return null; }
        var vdf = new byte[length];
        // A file that shrinks after Length is read leaves n below the length, and only the bytes
        // actually read are parsed.
        var n = f.ReadAtLeast(vdf, vdf.Length, throwOnEndOfStream: false);  // A short read parses what it got.
        try { return Parse(vdf.AsSpan(0, n)); }
        catch (System.IO.InvalidDataException e) { error = e.Message; return null; }
    }

    /// <summary>The shortcuts one `shortcuts.vdf` holds: binary VDF, a type byte, then a NUL-terminated UTF-8 key, then its
    /// value, objects ending with 08. Throws InvalidDataException on a malformed file.</summary>
    internal static System.Collections.Generic.List<SteamShortcut> Parse(System.ReadOnlySpan<byte> vdf)
    {
        var shortcuts = new System.Collections.Generic.List<SteamShortcut>();
        var at = 0;
        var listed = 0;
        while (at < vdf.Length)
        {
            var t = Type(vdf, ref at);
            // The end mark of the top object stops the loop, and bytes after it are ignored.
            if (t == KvEnd) break;
            var key = String(vdf, ref at);
            // Depth 1 is passed for other keys' objects so the depth limit counts from the top
            // level.
            if (t == KvObject && key.Equals("shortcuts", System.StringComparison.OrdinalIgnoreCase)) List(vdf, ref at, ref listed, shortcuts);
            else Skip(vdf, ref at, t, 1);       // Any other key: its value stepped over.
        }
        return shortcuts;
    }

    /// <summary>The numbered entries of the list, each one read up to its own end mark.</summary>
    private static void List(System.ReadOnlySpan<byte> vdf, ref int at, ref int n, System.Collections.Generic.List<SteamShortcut> shortcuts)
    {
        byte t;
        while ((t = Type(vdf, ref at)) != KvEnd)
        {
            _ = String(vdf, ref at);                // The entry's number as text.
            if (t != KvObject)
            {        // Not a shortcut's keys: stepped over as its type says.
                Skip(vdf, ref at, t, 2);
                continue;
            }
            // The count covers object entries across every "shortcuts" list in the file, which
            // bounds the work even when Shortcut returns null.
            if (++n > MaxShortcuts) throw new System.IO.InvalidDataException("more than " + MaxShortcuts + " shortcuts");
            if (Shortcut(vdf, ref at) is { } shortcut) shortcuts.Add(shortcut);
        }
    }

    /// <summary>Its `appid`, `AppName`, `Exe`, `StartDir` and `LaunchOptions`, any other key stepped over; null without a
    /// shortcut's appid or without a program.</summary>
    private static SteamShortcut? Shortcut(System.ReadOnlySpan<byte> vdf, ref int at)
    {
        uint app = 0;
        string name = "", exe = "", dir = "", options = "";
        byte t;
        while ((t = Type(vdf, ref at)) != KvEnd)
        {
            var key = String(vdf, ref at);
            // The int is read signed and then cast, so a negative value keeps its bits and the
            // shortcut's high bit survives.
            if (t == KvInt && key.Equals("appid", System.StringComparison.OrdinalIgnoreCase)) app = (uint)Int(vdf, ref at);
            else if (t == KvString)
            {
                var value = String(vdf, ref at);
                if (key.Equals("AppName", System.StringComparison.OrdinalIgnoreCase)) name = value;
                else if (key.Equals("Exe", System.StringComparison.OrdinalIgnoreCase)) exe = Unquoted(value);
                else if (key.Equals("StartDir", System.StringComparison.OrdinalIgnoreCase)) dir = Unquoted(value);
                else if (key.Equals("LaunchOptions", System.StringComparison.OrdinalIgnoreCase)) options = value;
            }
            else Skip(vdf, ref at, t, 3);           // Any other value: stepped over as its type says.
        }
        // An entry with no appid leaves app at 0, which fails IsShortcut and gives null.
        return IsShortcut(app) && exe.Length > 0 ? new SteamShortcut(app, name.Trim(), exe, dir, options) : null;
    }

    /// <summary>Trimmed, and its quotes stripped when both its ends have one: a path with a space in it is written quoted.</summary>
    private static string Unquoted(string s)
    {
        s = s.Trim();
        return s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;
    }

    /// <summary>A value or a whole object, by its type, stepped over; an object nested `MaxDepth` deep or more is refused.</summary>
    private static void Skip(System.ReadOnlySpan<byte> vdf, ref int at, byte t, int depth)
    {
        switch (t)
        {
            case KvObject:
                // Each nested object raises depth by one, so recursion depth stays under MaxDepth
                // however the file nests.
                if (depth >= MaxDepth) throw new System.IO.InvalidDataException("nested deeper than " + MaxDepth);
                byte inner;
                while ((inner = Type(vdf, ref at)) != KvEnd) { _ = String(vdf, ref at); Skip(vdf, ref at, inner, depth + 1); }
                break;
            case KvString: _ = String(vdf, ref at); break;
            // The cases are bytes, so 0x02 here is the same value as KvInt.
            case 0x02 or 0x03 or 0x04 or 0x06: Take(vdf, ref at, 4); break;     // The 4-byte values.
            case 0x07 or 0x0A: Take(vdf, ref at, 8); break;                     // The 8-byte values.
            default: throw new System.IO.InvalidDataException("unknown value type " + t);
        }
    }

    private static byte Type(System.ReadOnlySpan<byte> vdf, ref int at) => Take(vdf, ref at, 1)[0];
    private static int Int(System.ReadOnlySpan<byte> vdf, ref int at) => BinaryPrimitives.ReadInt32LittleEndian(Take(vdf, ref at, 4));

    /// <summary>One run of bytes, `at` moved past it; InvalidDataException on running out.</summary>
    private static System.ReadOnlySpan<byte> Take(System.ReadOnlySpan<byte> vdf, ref int at, int n)
    {
        // Subtracting first cannot overflow, the way at + n could.
        if (vdf.Length - at < n) throw new System.IO.InvalidDataException("truncated");
        at += n;
        return vdf.Slice(at - n, n);
    }

    /// <summary>One NUL-terminated UTF-8 string, `at` moved past it, or InvalidDataException for a truncated one or one longer
    /// than `MaxString`.</summary>
    private static string String(System.ReadOnlySpan<byte> vdf, ref int at)
    {
        var rest = vdf[at..];
        // At most MaxString + 1 bytes are searched, so a NUL at index MaxString still fits and a
        // longer run fails.
        var end = rest[..Math.Min(rest.Length, MaxString + 1)].IndexOf((byte)0);
        // When no NUL is found, a rest longer than the limit is too long, and a shorter rest ran
        // out of bytes.
        if (end < 0) throw new System.IO.InvalidDataException(rest.Length > MaxString ? "a string longer than " + (MaxString >> 10) + " KB" : "truncated");
        at += end + 1;
        return Encoding.UTF8.GetString(rest[..end]);
    }
}
