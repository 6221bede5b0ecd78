namespace BelraRex.Core;

/// <summary>The found title for a manual add — and <see cref="Existed"/> set when this launcher already had it.</summary>
public sealed record ManualAdd(Game Game, bool Existed);
