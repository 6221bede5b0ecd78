namespace BelraRex.Core.App;

/// <summary>
/// A D3DS cache fill the app carried out.
/// </summary>
/// <param name="Exe">The game's executable.</param>
/// <param name="At">When the fill finished.</param>
public sealed record D3DSCacheFill(string Exe, DateTimeOffset At);
