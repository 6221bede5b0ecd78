namespace BelraRex.Core.App;

/// <summary>Versions actually kept on disk.</summary>
public sealed record KeptList(string? Build, string? Driver, System.Collections.Generic.List<GameState>? Games);
