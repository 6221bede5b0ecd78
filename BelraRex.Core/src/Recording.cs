using BelraRex.Core.Planning;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core;

/// <summary>
/// Запись PSO: путь к её базе, источники Vulkan и ленивые записи базы.
/// </summary>
public sealed record Recording(string DbPath)
{
	/// <summary>Источники Vulkan для этой записи.</summary>
	public required IReadOnlyList<FozSource> VulkanSources { get; init; }

	/// <summary>Отпечаток устройства, из файла списка которого был выбран его вторичный кэш, иначе <see langword="null"/>.</summary>
	public string? VulkanDevice { get; init; }

	/// <summary>Объекты состояния общего сообщества.</summary>
	public required IReadOnlySet<string> CommunityStateObjects { get; init; }

	/// <summary>Записи базы PSO, лениво.</summary>
	public required Func<IEnumerable<PsoDb.Rec>> Lazy { get; init; }

	/// <summary>Отбор: список SHA и число секций, иначе null.</summary>
	public (IReadOnlyList<string> Shas, int Sections)? Filtering { get; init; }

	/// <summary>Количество других вендоров.</summary>
	public int OtherVendors { get; init; }
}
