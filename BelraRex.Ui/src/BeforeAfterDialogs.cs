using Avalonia.Controls;
using Avalonia.Media;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;

namespace BelraRex.Ui;

/// <summary>
/// The before-and-after dialogs the report card opens on its own layer: record the after again, or
/// start over. Each returns why it failed, or null.
/// </summary>
public static class BeforeAfterDialogs
{
    private static readonly int[] Minutes = [5, 10, 15, 20];

    /// <summary>Records the after again, once confirmed; the game then starts as it did for the after.</summary>
    public static async Task<string?> RecordAfterAgainAsync(string id, DialogLayer layer)
    {
        var ask = App.Confirm("Record the after again?",
            new TextBlock { Text = "The after recording is replaced by a new one: play the game again for as long as before.", TextWrapping = TextWrapping.Wrap },
            "Record again", ContentDialogButton.Primary);
        if (await App.ShowAsync(ask, layer) != ContentDialogResult.Primary) return null;
        return await BeforeAfterUi.RecordAfterAgainAsync(id) ?? await BeforeAfterUi.LaunchAsync(id);
    }

    /// <summary>
    /// Starts a before-and-after: the play time asked, then the before recording launched. The first run
    /// says what it does; a run over an earlier one ends that one first.
    /// </summary>
    public static async Task<string?> StartAsync(string id, bool first, DialogLayer layer)
    {
        var game = Host.Core.Games.FirstOrDefault(g => g.Game.Id == id);
        var minutes = new ComboBox { ItemsSource = Minutes.Select(m => $"{m} minutes").ToList(), SelectedIndex = 1 };
        var body = new StackPanel { Spacing = 10 };
        if (first)
            body.Children.Add(new TextBlock
            {
                Text = "BelraRex records the game as you play it now, compiles its shaders, then records it again, "
                     + "so you see what the compile changed. Play the same part both times.",
                TextWrapping = TextWrapping.Wrap,
            });
        body.Children.Add(new TextBlock { Text = "Play each time for", Classes = { "Caption" } });
        body.Children.Add(minutes);
        var ask = App.Confirm(first ? "Before and after" : "Start over?", body, "Start", ContentDialogButton.Primary);
        if (await App.ShowAsync(ask, layer) != ContentDialogResult.Primary) return null;
        var s = Host.Core.Settings;
        return await BeforeAfterUi.BeginAsync(id, Minutes[Math.Max(0, minutes.SelectedIndex)], s.BeforeAfterOverlay,
            game?.BeforeAfter is not null, s.BeforeAfterMax);
    }
}
