/*
 * Gathers root-signature parts from shader containers, storing each identical part once under the
 * SHA-1 of its bytes. It then points each shader at the container that supplies its signature.
 * Call See for every container before Apply.
 */
namespace BelraRex.Core.Carved;

internal sealed class RootSigCarriers
{
    private readonly Dictionary<string, string> _rsOnly = [];
    private readonly Dictionary<string, string> _carrier = [];
    private readonly Dictionary<string, string> _partOf = [];
    private readonly Dictionary<string, byte[]> _parts = [];
    private readonly Dictionary<string, byte[]> _blobs = [];

    public IReadOnlyDictionary<string, byte[]> Blobs => _blobs;

    public void See(ReadOnlySpan<byte> c, string sha, int kind)
    {
        var rts0 = Dxbc.Part(c, "RTS0"u8);
        if (rts0.IsEmpty) return;
        var h = Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(rts0));
        if (!_parts.TryGetValue(h, out var b)) _parts[h] = b = rts0.ToArray();
        // Negative kind marks a root-signature-only container, which Apply prefers over any
        // carrier.
        if (kind < 0) { _rsOnly.TryAdd(h, sha); _blobs[sha] = b; }
        else
        {
            // Only the first carrier seen for a given part hash gets a blob.
            if (_carrier.TryAdd(h, sha)) _blobs[sha] = b;
            _partOf[sha] = h;
        }
    }

    public void Apply(Dictionary<string, ShaderInfo> shaders)
    {
        // Unknown shaders are skipped. The _carrier[h] lookup always succeeds because See records
        // a carrier for every hash it stores in _partOf.
        foreach (var (sha, h) in _partOf)
            if (shaders.TryGetValue(sha, out var s))
                shaders[sha] = s with { RootSignature = _rsOnly.GetValueOrDefault(h) ?? _carrier[h] };
    }
}
