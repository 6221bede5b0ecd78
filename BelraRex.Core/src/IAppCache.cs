using BelraRex.Core.Planning;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core;

/// <summary>
/// Кэш приложения: файлы его точек по ключам, их размер и удаление.
/// </summary>
public interface IAppCache
{
	/// <summary>Файлы его точек на диске по ключам, отдельными записями.</summary>
	IReadOnlyList<FileInfo> FilesOf(IEnumerable<string> keys);

	/// <summary>Суммарный размер файлов точек по ключам, в байтах.</summary>
	long SizeOf(IEnumerable<string> keys);

	/// <summary>Ключи кэшей, открытые указанным исполняемым файлом сейчас.</summary>
	IReadOnlySet<string> KeysOpenBy(string exeFileName);

	/// <summary>Все ключи кэшей, целиком.</summary>
	IReadOnlySet<string> AllKeys();

	/// <summary>Имя точки кэша для показа.</summary>
	string NameOf(FileInfo file) => file.Name;

	/// <summary>Удаляет файлы точек кэшей по ключам, возвращает количество удалённых файлов.</summary>
	int Delete(IEnumerable<string> keys);

	/// <summary>Файлы, которые будут удалены; по умолчанию те же, что и <see cref="FilesOf"/>.</summary>
	IReadOnlyList<FileInfo> FilesToDelete(IEnumerable<string> keys) => FilesOf(keys);
}
