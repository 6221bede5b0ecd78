using System.Linq;

namespace BelraRex.Ui.Models;

/// <summary>A game as a row of the library.</summary>
public sealed class GameRow
{
    // Tile colours as 0xAARRGGBB, dark enough for white initials.
    private static readonly uint[] Tiles =
        [0xFF8E562E, 0xFF2E6B8E, 0xFF5B3E8E, 0xFF2E8E5B, 0xFF8E2E4A, 0xFF6B6B2E, 0xFF2E7A7A, 0xFF7A3E2E];

    /// <summary>The tile colour of a game without an icon: the same name always gets the same colour.</summary>
    public static uint TileOf(string name)
    {
        // FNV-1a over the name, as string.GetHashCode differs from run to run.
        var h = 2166136261u;
        foreach (var c in name) h = (h ^ c) * 16777619u;
        return Tiles[h % (uint)Tiles.Length];
    }

    /// <summary>Up to two initials: of the first two words, or the first letter of a one-word name.</summary>
    public static string InitialsOf(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        return words.Count == 0 ? name[..1] : string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }
}
