namespace BelraRex.Core;

/// <summary>
/// Часть кэша: имя, её файлы и их суммарный размер в байтах.
/// </summary>
public sealed record CachePart(
	string Name,
	IReadOnlyList<string> Files,
	long Bytes);
