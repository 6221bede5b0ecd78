// Stands in for CUE4Parse's Theia decryption (CUE4Parse.GameTypes.Theia): its cipher isn't
// available here, so every Theia container reads as one without a key.
using CUE4Parse.UE4.Readers;
using CUE4Parse.UE4.Versions;

namespace CUE4Parse.GameTypes.Theia.Encryption
{
    /// <summary>Decrypts a Theia-protected container with its .meta and key.</summary>
    public sealed class TheiaDecryptor
    {
        public TheiaDecryptor(byte[] meta, long containerLength, byte[] key)
        {
        }

        /// <summary>Theia's cipher isn't available here: no range decrypts.</summary>
        public void DecryptRangeInPlace(Span<byte> data, long offset) =>
            throw new InvalidDataException("Theia decryption isn't available");
    }
}

namespace CUE4Parse.GameTypes.Theia.Readers
{
    /// <summary>A Theia-protected container read through its decryption.</summary>
    public sealed class FTheiaArchive : FArchive
    {
        public override string Name { get; }

        public FTheiaArchive(string path, byte[] key, VersionContainer? versions) =>
            throw new InvalidDataException("Theia decryption isn't available");
    }
}
