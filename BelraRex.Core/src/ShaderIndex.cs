/*
 * Result of indexing a game: content hash, platforms, shaders keyed by string, shader maps, plus
 * optional extras that stay null unless a reader fills them.
 */
namespace BelraRex.Core;

public sealed record ShaderIndex(
    string ContentHash,
    IReadOnlyList<string> Platforms,
    IReadOnlyDictionary<string, ShaderInfo> Shaders,
    IReadOnlyList<ShaderMap> Maps,
    IReadOnlyDictionary<string, byte[]> RootSignatures = null,
    IReadOnlyList<string> LegacyHashes = null,
    IReadOnlyList<ShaderMap> OtherCopies = null,
    IReadOnlyDictionary<string, int> LeftOut = null)
{
    public const string EmptyContentHash = "da39a3ee5e6b4b0d3255bfef95601890afd80709";
    /// <summary>
    /// Comparison ignores case, so any casing of the constant counts as empty.
    /// </summary>
    public static bool IsEmpty(string contentHash) => string.Equals(contentHash, EmptyContentHash, StringComparison.OrdinalIgnoreCase);
}
