using BelraRex.Core.Games;

namespace BelraRex.Ui.Models;

/// <summary>What a design run shows in place of the real core's own lines.</summary>
public interface IDesignData
{
    /// <summary>The hand-added games.</summary>
    ManualSource Manual { get; }

    /// <summary>The scan's progress line, null when no scan runs.</summary>
    string? ScanProgress { get; }

    /// <summary>The line shown after a driver or game update, null when there is none.</summary>
    string? AfterUpdateLine { get; }

    /// <summary>The folding line of one game.</summary>
    string? FoldLine(string gameId);

    /// <summary>The line of the fold under way, null when none is.</summary>
    string? FoldingLine { get; }

    /// <summary>The ids of the games being folded.</summary>
    IReadOnlyList<string> FoldingGames { get; }

    /// <summary>Renames a hand-added game.</summary>
    void RenameManualGame(string gameId, string name);
}
