using System.Buffers.Text;
using System.Text;
using BelraRex.Core.App;
using NSec.Cryptography;

namespace BelraRex.Tests.Server;

/// <summary>A test signing key: envelopes as the maker's server signs them, and the key set that
/// accepts them.</summary>
public sealed class Signed : IDisposable
{
    private const string Kid = "test";
    private readonly Key key = Key.Create(SignatureAlgorithm.Ed25519);

    public IReadOnlyDictionary<string, string> Keys => new Dictionary<string, string>
    {
        [Kid] = Base64Url.EncodeToString(key.PublicKey.Export(KeyBlobFormat.RawPublicKey)),
    };

    /// <summary>A v4.public token over the JSON payload.</summary>
    public string Token(string payload)
    {
        var body = Encoding.UTF8.GetBytes(payload);
        var footer = Encoding.UTF8.GetBytes($$"""{"kid":"{{Kid}}"}""");
        var signature = SignatureAlgorithm.Ed25519.Sign(key, AlphaGate.Pae("v4.public."u8.ToArray(), body, footer, []));
        return "v4.public." + Base64Url.EncodeToString([.. body, .. signature]) + "." + Base64Url.EncodeToString(footer);
    }

    /// <summary>A slot's content in its envelope.</summary>
    public string Envelope(string slot, string content, string? channels = null) =>
        Token($$"""{"slot":"{{slot}}",{{(channels is null ? "" : $"\"channels\":{channels},")}}"content":{{content}}}""");

    public void Dispose() => key.Dispose();
}
