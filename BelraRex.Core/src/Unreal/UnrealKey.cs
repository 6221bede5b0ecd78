/*
 * Pairs an AES key with an optional GUID and gives keys value equality through one normalized text
 * line.
 */
using CUE4Parse.Encryption.Aes;
using CUE4Parse.UE4.Objects.Core.Misc;

namespace BelraRex.Core.Unreal;

public sealed record UnrealKey(FAesKey Aes, FGuid? Guid = null)
{
    /// <summary>
    /// Yields "GUID:key", or just the key, with the GUID as four eight-digit uppercase hex groups;
    /// after uppercasing, any "0X" turns back to "0x".
    /// </summary>
    public string Line => $"{(Guid is {} guid ? $"{guid.A:X8}{guid.B:X8}{guid.C:X8}{guid.D:X8}:" : "")}{Aes.KeyString.ToUpperInvariant().Replace("0X", "0x")}";

    /// <summary>
    /// Equality and hash both follow Line, so key text differing only in letter case compares
    /// equal.
    /// </summary>
    public bool Equals(UnrealKey? other) => other != null && Line == other.Line;
    public override int GetHashCode() => Line.GetHashCode();
    public override string ToString() => "UnrealKey";
}
