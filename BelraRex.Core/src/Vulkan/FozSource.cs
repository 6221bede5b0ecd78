namespace BelraRex.Core.Vulkan;

/// <summary>
/// One Foz file and where it came from.
/// </summary>
public sealed record FozSource(string Path, FozOrigin Origin)
{
	/// <summary>
	/// Not a constructor parameter, so it stays null unless set in an initializer.
	/// </summary>
	public IReadOnlySet<ulong> Apps { get; init; }

	/// <summary>
	/// Loadable as is.
	/// </summary>
	public bool Trusted => Origin is FozOrigin.Physical or FozOrigin.SteamLocal;
}
