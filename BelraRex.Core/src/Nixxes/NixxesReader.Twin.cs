using BelraRex.Core.Carved;

namespace BelraRex.Core.Nixxes;

public sealed partial class NixxesReader
{
    /// The sizes of a DXBC-only container at <paramref name="at"/> and of the container that starts
    /// where it ends, as their headers declare them: a shader kept both as DXBC and as DXIL sits
    /// back to back, so these are the sizes its DXIL twin must match. Null when no container
    /// follows, the bytes don't read or the meter refuses them.
    static (int Size, int Next)? Twin(Readable src, long at, Meter meter)
    {
        Span<byte> head = stackalloc byte[32];
        if (at > src.Length - 32 || !meter.Take(32)) return null;
        try
        {
            src.Read(at, head);
            var size = Dxbc.HeaderSize(head);
            if (size == 0 || at + size > src.Length - 32 || !meter.Take(32)) return null;
            src.Read(at + size, head);
            return Dxbc.HeaderSize(head) is var next and > 0 ? (size, next) : null;
        }
        catch (InvalidDataException) { return null; }
    }
}
