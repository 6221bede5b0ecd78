// Stands in for CUE4Parse's FAesKey (CUE4Parse.Encryption.Aes): a 32-byte AES key and its hex text.
namespace CUE4Parse.Encryption.Aes;

/// <summary>An Unreal AES-256 key, given as hex text with or without its "0x".</summary>
public sealed class FAesKey
{
    public readonly byte[] Key;
    public readonly string KeyString;

    public FAesKey(string keyString)
    {
        var hex = keyString.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? keyString[2..] : keyString;
        if (hex.Length != 64)
            throw new ArgumentException("an AES key is 64 hex digits", nameof(keyString));
        Key = Convert.FromHexString(hex);
        KeyString = "0x" + hex.ToUpperInvariant();
    }

    public FAesKey(byte[] key)
    {
        if (key.Length != 32)
            throw new ArgumentException("an AES key is 32 bytes", nameof(key));
        Key = key;
        KeyString = "0x" + Convert.ToHexString(key);
    }
}
