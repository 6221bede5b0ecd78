using System.Security.Cryptography;
using BelraRex.Core.App;

namespace BelraRex.Core.BlackSpace;

/// The key a BlackSpace game's keyed entries open with, as the user gives it: 32 bytes written as
/// 64 hex digits (a leading 0x, spaces and dashes allowed). It is kept per game in the data folder
/// once it opens one of the game's root signatures.
public sealed class BlackSpaceKeys(string dataDir)
{
    internal const string FileName = "blackspace-key.txt";

    private readonly AppStore store = new(dataDir);

    private string KeyFile(Game game) => Path.Combine(store.GameDir(game.Id), FileName);

    /// Stores the key when it reads as one and <paramref name="opens"/> accepts it.
    public bool Set(Game game, string keyText, Func<byte[], bool> opens)
    {
        if (Parse(keyText) is not { } key || !opens(key)) return false;
        AppStore.WriteAtomic(KeyFile(game), System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(key)));
        return true;
    }

    /// Changes whenever the stored key does, without giving it away; empty with none stored.
    public string KeyStamp(Game game) => Stored(game) is { } k ? Convert.ToHexStringLower(SHA1.HashData(k))[..16] : "";

    /// The stored key; null when none is stored or the file doesn't read as one.
    public byte[]? Stored(Game game)
    {
        try { return Parse(File.ReadAllText(KeyFile(game))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static byte[]? Parse(string text)
    {
        var hex = text.Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        hex = hex.Replace(" ", "").Replace("-", "");
        if (hex.Length != 64) return null;
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }
}
