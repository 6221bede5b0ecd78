namespace BelraRex.Core.Vendors;

/// <summary>
/// What Aftermath is initialised with: its version, feature flags, APIs and crash dump flags.
/// </summary>
public sealed record AftermathInit(uint Version, uint Features, uint Apis = 0, uint DumpFlags = 0)
{
    /// <summary>Whether feature bit 8 is set and any API is given.</summary>
    public bool ChangesKey => (Features & 8u) != 0 && Apis != 0;

    /// <summary>The fields as comma-separated hexadecimal.</summary>
    public string Arg => $"{Version:x},{Features:x},{Apis:x},{DumpFlags:x}";
}
