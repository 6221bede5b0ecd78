using Microsoft.Win32;

namespace BelraRex.Core.App;

/// <summary>
/// Repoints the COM activator server of existing toast registrations at this exe
/// (<c>classes</c> is the <c>Software\Classes</c> view). Only servers whose command starts
/// BelraRex.exe are rewritten; the command's arguments are kept.
/// </summary>
public static class ToastActivator {
    public const string VelopackAumid = "velopack.BelraRex.App";

    /// <returns>Whether anything changed.</returns>
    public static bool Repair(RegistryKey classes, IEnumerable<string> aumids, string exe) {
        var changed = false;
        // Ids are compared case-insensitively, so each registration is visited once. A guid
        // holding a slash is skipped so it can't name a key outside CLSID.
        foreach (var aumid in aumids.Distinct(StringComparer.OrdinalIgnoreCase)) {
            using var a = classes.OpenSubKey(@"AppUserModelId\" + aumid);
            if (a?.GetValue("CustomActivator") is not string guid
                || guid.IndexOfAny(['\\', '/']) >= 0) continue;
            using var c = classes.OpenSubKey(@"CLSID\" + guid + @"\LocalServer32", true);
            if (c?.GetValue(null) is not string cmd || !Ours(cmd)) continue;
            var server = c.GetValue("ServerExecutable") as string;
            // A ServerExecutable naming another exe leaves the whole entry untouched.
            if (server is not null && !Ours(server)) continue;
            // An unquoted command is rewritten even when it already names exe, so the stored
            // command ends up quoted.
            if (!cmd.TrimStart().StartsWith('"') || !WindowsStartup.PointsAt(cmd, exe)) {
                c.SetValue(null, Rewrite(cmd, exe));
                changed = true;
            }
            // ServerExecutable is only updated when present. It is compared with spaces and quotes
            // trimmed.
            if (server is not null && !string.Equals(server.Trim().Trim('"'), exe, StringComparison.OrdinalIgnoreCase)) {
                c.SetValue("ServerExecutable", exe);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Same activator, new exe, the old one's arguments after the closing quote.</summary>
    public static string Rewrite(string command, string exe) {
        // For example, a command of "old\BelraRex.exe" -ToastActivated becomes "exe"
        // -ToastActivated.
        var c = command.Trim();
        return "\"" + exe + "\"" + c[ExeEnd(c)..];
    }

    static bool Ours(string command) {
        var c = command.Trim();
        return Path.GetFileName(c[..ExeEnd(c)].Trim('"')).Equals("BelraRex.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where the exe ends: after the closing quote when quoted, else after ".exe", else the first space.</summary>
    static int ExeEnd(string c) {
        // A quote with no closing quote takes the whole string as the exe.
        if (c.StartsWith('"')) {
            var close = c.IndexOf('"', 1);
            return close > 0 ? close + 1 : c.Length;
        }
        var at = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) return at + 4;
        var space = c.IndexOf(' ');
        return space < 0 ? c.Length : space;
    }
}
