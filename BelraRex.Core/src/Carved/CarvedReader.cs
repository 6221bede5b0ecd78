using System.Security.Cryptography;
using System.Text;

namespace BelraRex.Core.Carved;

/// <summary>
/// What the readers that carve shader containers out of a game's files share: resource counts from
/// bindings, text hashes for map and index ids, the API a game's exe asks for, and the platform a
/// shader's wave lanes need.
/// </summary>
public static class CarvedReader
{
    /// <summary>
    /// How many descriptors of each kind the bindings take; an unbounded range counts once under
    /// Unbounded and not under its kind.
    /// </summary>
    public static ResourceCounts Counts(IReadOnlyList<Binding> bindings)
    {
        var n = new int[4];
        int unbounded = 0;
        foreach (var b in bindings)
            if (b.Count == uint.MaxValue) unbounded++;
            else if (b.Type < 4) n[b.Type] += (int)b.Count;
        return new ResourceCounts(n[0], n[1], n[2], n[3], unbounded);
    }

    /// <summary>The lower-case hex SHA-1 of the text's UTF-8 bytes.</summary>
    public static string Sha1Hex(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The API the game's exe names: "D3D12" when it names d3d12.dll, else "D3D11" when it names
    /// d3d11.dll; "D3D12" when it names neither or can't be read.
    /// </summary>
    public static string Api(Game game)
    {
        bool d3d11 = false;
        try
        {
            using var f = new FileStream(game.ExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            var buf = new byte[1 << 20];
            int keep = 0;
            for (int n; (n = f.Read(buf, keep, buf.Length - keep)) > 0;)
            {
                var window = buf.AsSpan(0, keep + n);
                // ASCII lower-casing, so "D3D12.dll" and "d3d12.DLL" match alike.
                for (int i = keep; i < window.Length; i++) if (window[i] is >= (byte)'A' and <= (byte)'Z') window[i] |= 0x20;
                if (window.IndexOf("d3d12.dll"u8) >= 0) return "D3D12";
                d3d11 |= window.IndexOf("d3d11.dll"u8) >= 0;
                // The last 8 bytes move to the front, so a name split between two reads is found.
                keep = Math.Min(8, window.Length);
                window[^keep..].CopyTo(buf);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return d3d11 ? "D3D11" : "D3D12";
    }

    /// <summary>
    /// An engine the reader can't index (its archives don't read, or it fell back) plans from the
    /// recording alone.
    /// </summary>
    public static bool RecordedOnly(EngineInfo engine) => engine.Unsupported is not null;

    /// <summary>
    /// The platform a shader's wave-lane window needs: null where it runs anywhere (no window, or
    /// one holding 32 lanes), "D3D12 wave64" where it needs 64, else "D3D12 wave" and its minimum.
    /// </summary>
    public static string? LanePlatform((uint Min, uint Max)? lanes)
        => lanes is not { } w || w.Min <= 32 && w.Max >= 32 ? null
            : w.Min <= 64 && w.Max >= 64 ? "D3D12 wave64" : $"D3D12 wave{w.Min}";
}
