using System.Linq;

namespace BelraRex.Ui.Models;

/// <summary>The library's view of the games.</summary>
public sealed class LibraryVm
{
    /// <summary>The largest cache one game has on disk; null when no game has one.</summary>
    public static long? Fullest() => Host.Core.Games.Max(g => g.DiskBytes);
}
