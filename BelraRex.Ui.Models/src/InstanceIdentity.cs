using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelraRex.Ui.Models;

public sealed record InstanceIdentity(string Key, string Aumid, bool GameFolders, string Folder) {
    // The release build's key.
    public const string ProductionKey = "BelraRex";

    // The argument a relaunch from a notification carries.
    public const string ToastRelaunchArg = "----AppNotificationActivated:";

    // The argument naming a data folder.
    public const string FolderArg = "folder";

    public bool RefusesToast(IDictionary<string, string> args) {
        // Only a relaunch naming a different data folder is refused. Arguments without a folder
        // pass.
        return args.TryGetValue(FolderArg, out var folder) && folder != Folder;
    }

    /// <summary>Whether this is the production instance — the release-build
    /// identity, which carries no AUMID of its own.</summary>
    public bool Production => Aumid == null;

    /// <summary>The instance identity for a build and its resolved data root:
    /// the release keeps the production key, every other copy gets one
    /// derived from the root's hash.</summary>
    public static InstanceIdentity For(bool release, string moved, string dataDir) {
        // Full path, trailing separator trimmed and case folded, so differently written spellings
        // of one folder give one hash. Sixteen hex digits cover the first 8 bytes of the SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)).ToUpperInvariant()))).Substring(0, 16);
        // Only an unmoved release keeps the production key and null AUMID. Debug builds and moved
        // data roots each get a hash-derived test identity.
        if (release && moved == null) {
            return new(ProductionKey, null, true, hash);
        }

        var identity = $"BelraRex.Test.{hash}";
        return new(identity, identity, moved != null, hash);
    }

    /// <summary>Whether this start is a notification relaunch to refuse: one
    /// not moved to another data dir that carries
    /// <see cref="ToastRelaunchArg"/>, unless it is a release with the package
    /// <paramref name="installed"/>, which is asked only when needed.</summary>
    public static bool RefusesStart(bool release, string moved, Func<bool> installed,
            IEnumerable<string> args) {
        // The short-circuit means installed() runs only for a release that is unmoved and carries
        // the notification argument.
        return moved == null && args.Any(a => a.StartsWith(ToastRelaunchArg, StringComparison.Ordinal)) &&
               (!release || !installed());
    }
}
