/*
 * Adapts a FakeBelraRex to IDesignData by forwarding each member to it. FoldingLine and
 * FoldingGames both follow its Folding value: null gives a null line and an empty list, otherwise
 * that game's fold line and a one-item list.
 */
using Avalonia.Platform;
using BelraRex.App.Design;
using BelraRex.Core.Games;
using BelraRex.Ui.Models;

namespace BelraRex.Ui;

/// <remarks>把设计用的"假内核"折进 UI 的 <see cref="IDesignData"/> 协议。</remarks>
internal sealed class FakeDesign(FakeBelraRex fake) : IDesignData
{
    /// <summary>
    /// Forwarded like the other members; the adapter keeps no state of its own.
    /// </summary>
    public ManualSource Manual => fake.Manual;

    /// <inheritdoc />
    public string? ScanProgress => fake.ScanProgress;

    /// <inheritdoc />
    public string? AfterUpdateLine => fake.AfterUpdateLine;

    /// <inheritdoc />
    public string FoldLine(string gameId) => fake.FoldLine(gameId);

    /// <inheritdoc />
    public string? FoldingLine => fake.Folding is null ? null : fake.FoldLine(fake.Folding);

    /// <inheritdoc />
    public IReadOnlyList<string> FoldingGames =>
        fake.Folding is string gid ? [gid] : Array.Empty<string>();

    /// <inheritdoc />
    public void RenameManualGame(string gameId, string name) =>
        fake.RenameManualGame(gameId, name);
}
