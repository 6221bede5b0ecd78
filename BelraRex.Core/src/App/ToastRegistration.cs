using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelraRex.Core.App;

/// <summary>
/// Teardown of a toast registration: the AUMID entry, its COM activator server, and the cached
/// notification icon. Registry and file access are passed in, so tests can point
/// BELRAREX_TEST_TOAST_KEYS / BELRAREX_TEST_APPDATA at throwaway roots.
/// </summary>
public static class ToastRegistration {
    /// <summary>
    /// <c>Software\Classes\</c>, or the root the test override names.
    /// </summary>
    static string Classes {
        get {
            var dir = Environment.GetEnvironmentVariable("BELRAREX_TEST_TOAST_KEYS");
            // The override's trailing backslashes are normalized to exactly one.
            return string.IsNullOrEmpty(dir) ? @"Software\Classes\" : dir.TrimEnd('\\') + @"\";
        }
    }
    public static string AumidKeys => Classes + @"AppUserModelId\";
    public static string ClsidKeys => Classes + @"CLSID\";

    /// <summary>
    /// Explicit teardown for an AUMID handed in. The caller owns "which ids are ours".
    /// Tolerant of absent keys: the normal case is only some of them present.
    /// </summary>
    /// <param name="appExe">
    /// The exe the registered COM activator server must launch for the server to be removed; an
    /// activator that starts another exe is left intact.
    /// </param>
    public static void Remove(string aumid, string? appExe, Func<string, string, string?> read,
                              Action<string> deleteKey, Action<string> deleteFile, Action<string> log) {
        // Empty, path-like or dot ids do nothing, so the key can't leave AppUserModelId. A null
        // exe also does nothing.
        if (string.IsNullOrEmpty(aumid) || aumid.IndexOfAny(['\\', '/']) >= 0
            || aumid is "." or ".." || appExe is null) return;
        var key = AumidKeys + aumid;

        var activator = read(key, "CustomActivator");
        var icon = read(key, "IconUri");
        var server = Guid.TryParse(activator, out var g) ? ClsidKeys + g.ToString("B").ToUpperInvariant() : null;
        // Only a server whose entry point is this exe is ours to remove.
        var command = server is null ? null : read(server + @"\LocalServer32", "")?.TrimStart();
        // An unquoted command is never treated as ours.
        var ours = command is not null && command.StartsWith('"') && WindowsStartup.PointsAt(command, appExe);
        // The AUMID key is deleted either way. Success is logged only when it held an activator or
        // an icon.
        Try(() => deleteKey(key),
            activator is not null || icon is not null ? $"Removed toast registration {aumid}" : null);
        if (server is not null) {
            if (ours) Try(() => deleteKey(server), $"Removed toast COM server {server}");
            else log($"Kept toast COM server {server}: it starts another exe");
        }

        var local = Environment.GetEnvironmentVariable("BELRAREX_TEST_APPDATA") is { Length: > 0 } v
            ? Path.Combine(v, "Local") : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Only our file: Velopack may have repointed this key at a notification logo of its own,
        // and deleting that cached icon out from under it would be rude.
        if (icon is not null
            && string.Equals(icon, Path.Combine(local, "Microsoft", "WindowsAppSDK",
                        aumid + ".png"), StringComparison.OrdinalIgnoreCase))
            Try(() => deleteFile(icon), null);

        // A failing step is logged and the remaining steps still run.
        void Try(Action step, string? done) {
            try { step(); if (done is not null) log(done); }
            catch (Exception e) {
                log($"Toast registration of {aumid}: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Removal for an exe we were handed: the key named after its path (backslashes → dots) holds the
    /// id its toasts register under. That registration is removed only when its COM server starts
    /// this exe; then the path-named key goes too.
    /// </summary>
    public static void RemoveForExe(string appExe, Func<string, string, string?> read,
                                    Action<string> deleteKey, Action<string> deleteFile, Action<string> log) {
        // For example, C:\Apps\BelraRex.exe becomes the key name C:.Apps.BelraRex.exe.
        var derived = AumidKeys + appExe.Replace('\\', '.');
        var token = read(derived, "NotificationGUID");
        // A missing or non-GUID token means nothing is registered, so this returns without
        // logging.
        if (token is null || !Guid.TryParse(token, out _)) return;
        string? server = Guid.TryParse(read(AumidKeys + token, "CustomActivator"), out var g)
            ? read(ClsidKeys + g.ToString("B").ToUpperInvariant() + @"\LocalServer32", "")?.TrimStart() : null;
        if (server is null || !server.StartsWith('"') || !WindowsStartup.PointsAt(server, appExe)) {
            log($"Kept toast registration {token}: it doesn't start {appExe}");
            return;
        }
        Remove(token, appExe, read, deleteKey, deleteFile, log);
        // The path-named key goes only after Remove has run. Its failure is logged, not thrown.
        try { deleteKey(derived); }
        catch (Exception e) {
            log($"Toast registration of {appExe}: {e.GetType().Name}: {e.Message}");
        }
    }

    public static string? ReadRegistry(string key, string name) {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name) as string;
    }

    /// <summary>
    /// A missing key is not an error.
    /// </summary>
    public static void DeleteRegistry(string key) =>
        Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
}
