/// <summary>
/// Holds one internal static string array, which is null until assigned.
/// </summary>
sealed class StringTable
{
	internal static string[]? Entries;
}
