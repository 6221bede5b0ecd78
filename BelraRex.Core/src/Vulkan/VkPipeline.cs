namespace BelraRex.Core.Vulkan;

/// <summary>
/// A Vulkan pipeline as recorded in a
/// <see cref="Foz"/> cache.
/// </summary>
public sealed record VkPipeline(Foz.Entry Entry, bool Library, bool RayQuery,
	IReadOnlyList<string> Needs)
{
	/// <summary>
	/// The pipeline's name, as its cache entry gives it.
	/// </summary>
	public string Name => Entry.Name;

	/// <summary>
	/// Set through an initializer, not the constructor, so it stays false unless a creator sets it.
	/// </summary>
	public bool DescriptorHeap { get; init; }

	/// <summary>
	/// Also set through an initializer; unset, it takes FozOrigin's default value.
	/// </summary>
	public FozOrigin Origin { get; init; }
}
