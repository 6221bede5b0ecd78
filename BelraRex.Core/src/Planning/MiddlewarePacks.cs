namespace BelraRex.Core.Planning;

/// <summary>
/// Pipelines of middleware a game ships (upscalers, frame generation), packed apart from the game's
/// own: an 'M' record wraps one pipeline record with the DLL it comes from.
/// </summary>
public static class MiddlewarePacks
{
    /// <summary>
    /// An 'M' payload: the DLL's SHA1, a byte-counted file name, the wrapped record's tag and its
    /// payload. Throws InvalidDataException when cut short.
    /// </summary>
    public static (string Dll, string Name, PsoDb.Rec Inner) Unwrap(PsoDb.Rec r)
    {
        var p = r.Payload;
        if (r.Tag != 'M' || p.Length < 22 || p.Length < 22 + p[20]) throw new InvalidDataException("middleware record cut short");
        int n = p[20];
        return (PsoDb.Hex(p.AsSpan(0, 20)), System.Text.Encoding.ASCII.GetString(p, 21, n), new((char)p[21 + n], p[(22 + n)..]));
    }
}
