using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using BelraRex.Core.Vendors;

namespace BelraRex.Core.Planning;

/// <summary>
/// The hash-only names of things that aren't blobs: community packs and baselines go by the SHA1
/// of their key, and the Aftermath options a game starts with are an 'N' state aimed at a fixed
/// target no pipeline can have.
/// </summary>
public static class HashOnly
{
    /// <summary>The target of the 'N' record that carries a game's Aftermath options.</summary>
    public static string AftermathTarget { get; } = Hash("aftermath");

    /// <summary>The 40-hex name a pack key goes by in the community pool.</summary>
    public static string PackHash(string packKey) => Hash(packKey);

    /// <summary>The pack key of the first-pass draws pooled for one archive.</summary>
    public static string DrawsKey(string contentHash) => "draws:" + contentHash;

    /// <summary>The pack key of the Vulkan baseline pooled for one store build.</summary>
    public static string VulkanKey(string storeBuildKey) => "vulkan:" + storeBuildKey;

    /// <summary>
    /// The Aftermath options an 'N' record aimed at <see cref="AftermathTarget"/> carries (version,
    /// features, APIs, dump flags; all zero when the game ran without Aftermath); null for any
    /// other record.
    /// </summary>
    public static AftermathInit? AftermathOn(PsoDb.Rec rec)
    {
        var p = rec.Payload;
        if (rec.Tag != 'N' || p.Length != 36 || PsoDb.Hex(p.AsSpan(0, 20)) != AftermathTarget) return null;
        uint W(int at) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
        return new(W(20), W(24), W(28), W(32));
    }

    static string Hash(string key) => PsoDb.Hex(SHA1.HashData(Encoding.UTF8.GetBytes(key)));
}
