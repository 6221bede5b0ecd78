namespace BelraRex.Core.Planning;

using System.Security.Cryptography;
using BelraRex.Core.Carved;

/// A middleware DLL found in an install: its vendor, file name and path, and whether it may be packed.
public sealed record MiddlewareDll(string Vendor, string Name, string Path, bool Packable = true);

/// One middleware DLL, read in place. The SHA-1 container index is held from construction; payloads are read by seek, one at a time.
public sealed record MiddlewareImage(string Path, string ContentHash, long Size, IReadOnlyDictionary<string, (long Offset, int Length)> Containers)
{
    /// Each container's wave-lane window (min, max) from one scan; absent, a container's own bytes answer.
    public IReadOnlyDictionary<string, (uint Min, uint Max)>? Lanes { get; init; }

    /// The containers that use AMD intrinsics, from one scan; absent, a container's own bytes answer.
    public HashSet<string>? AmdIntrinsics { get; init; }

    /// One container's bytes - null when it is not carried or does not hash clean. Every call opens the file, so no handle is held across calls.
    public byte[]? Read(string sha1)
    {
        // A hash outside the index is not carried, so null is returned without touching the file.
        if (!Containers.TryGetValue(sha1, out var at))
            return null;

        var bytes = new byte[at.Length];
        // Sharing write and delete lets other processes keep modifying or removing the DLL while
        // it is read.
        using var handle = File.OpenHandle(Path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // A short read or a hash mismatch both yield null, so callers never see partial or altered
        // bytes.
        return RandomAccess.Read(handle, bytes, at.Offset) == bytes.Length && PsoDb.Hex(SHA1.HashData(bytes)) == sha1 ? bytes : null;
    }

    /// Whether a stage's code runs on a 32-lane wave. False when the stage uses AMD intrinsics. True when its lane window is unknown or holds 32; otherwise only on AMD, when the window holds 64.
    public bool Runs(string sha1, bool amd)
    {
        // A known intrinsics set is final; without it the container is read and scanned, and an
        // unreadable container does not count as using intrinsics.
        if (AmdIntrinsics?.Contains(sha1) ?? (Read(sha1) is { } code && Middleware.UsesAmdIntrinsics(code)))
            return false;

        (uint Min, uint Max)? lanes = Lanes is { } known ? known.TryGetValue(sha1, out var tallied) ? tallied : default((uint Min, uint Max)?) : Read(sha1) is { } bytes ? Carved.Dxbc.WaveLanes(bytes) : null;
        // With no lane window the stage counts as runnable; a window such as (16, 64) holds 32 and
        // passes anywhere, while (64, 64) passes only when amd is set.
        return lanes is not { } window || window.Min <= 32 && window.Max >= 32 || amd && window.Min <= 64 && window.Max >= 64;
    }
}
