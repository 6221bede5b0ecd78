namespace BelraRex.Ui.Models;

/// <summary>Game icons as the host's images, read by exe path.</summary>
public interface IGameIcons
{
    /// <summary>The icon of this exe, or null while it is read or when it has none.</summary>
    object? Get(string exePath);

    /// <summary>Raised when an icon has been read since the last <see cref="Get"/>.</summary>
    event Action Changed;
}
