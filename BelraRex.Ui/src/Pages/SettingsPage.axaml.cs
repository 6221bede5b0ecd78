/*
 * Code-behind for the settings page. It defines shared templates that turn option items into
 * checkboxes and setting rows into a title, warning and detail layout. It also handles removing
 * the recorders: the user confirms, removal runs in the background, and then the app either cleans
 * up and quits or lists the games that still hold a recorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using Binding = Avalonia.Data.Binding;

namespace BelraRex.Ui.Pages;

public sealed partial class SettingsPage : UserControl
{
    /// <summary>
    /// Each option item becomes a checkbox whose two-way binding writes toggles back to IsOn, and
    /// its Label also serves as the accessible name.
    /// </summary>
    private static readonly FuncDataTemplate<object> OptionTemplate = new((_, _) => new CheckBox
    {
        [!CheckBox.ContentProperty] = new Binding("Label"),
        [!ToggleButton.IsCheckedProperty] = new Binding("IsOn") { Mode = BindingMode.TwoWay },
        [!AutomationProperties.NameProperty] = new Binding("Label")
    });

    private static readonly FuncTemplate<Panel?> RowsPanel = new(() => new StackPanel { Spacing = 8 });

    private static readonly FuncDataTemplate<object> RowTemplate = new((_, _) =>
    {
        // The warning line shows only while HasWarning is true.
        var warning = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Warning"),
            [!Visual.IsVisibleProperty] = new Binding("HasWarning"),
            TextWrapping = TextWrapping.Wrap
        };
        // The brush comes from the WarnBrush resource observable, so the colour follows that
        // resource when it changes.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarnBrush"));
        warning.Classes.Add("Caption");

        // The title and warning stretch in the first column, and Detail sizes to its content in
        // the second.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Title"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        warning
                    }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("Detail")
                }
            }
        };
    });

    /// <summary>
    ///     Removes BelraRex's recorder from every game, then quits. When some recorders stay in place, the games
    ///     concerned are listed instead.
    /// </summary>
    private async void RemoveRecorders(object? sender, RoutedEventArgs e)
    {
        // When Host.Core is not the concrete BelraRex type, the handler returns before any dialog
        // appears.
        var real = BelraRex.Ui.Models.Host.Core as Core.App.BelraRex;
        if (real is null)
            return;

        if (!await App.ConfirmAsync("Remove recorders?",
                "BelraRex removes its recorder from every game, then quits. Close your games first: a game that's running keeps its recorder. Recording resumes when BelraRex starts again.",
                "Remove and quit", ContentDialogButton.Close))
            return;

        // Removal runs on a thread-pool thread so the UI stays responsive while recorders are
        // removed.
        var removed = await System.Threading.Tasks.Task.Run(real.RemoveRecorders);
        // Builds one line per game whose result has a non-null Left, such as "Name: reason",
        // falling back to the folder when no known game matches. One more line is added for
        // leftover Vulkan registrations.
        List<string> left =
        [
            .. removed.Games.Where(r => r.Left != null)
                .Select(r => (real.Games.FirstOrDefault(s => s.Game.Id == r.GameId)?.Game.Name ?? r.Folder) + ": " + r.Left),
            .. removed.VulkanLeft is { } vk ? new[] { "Vulkan recorders' registrations: " + vk } : []
        ];
        if (left.Count == 0)
        {
            // Production builds pass the process path to trace removal, and other builds pass
            // null.
            Core.App.BelraRex.RemoveTraces(Program.Identity.Production ? Environment.ProcessPath : null, m => real.Log?.Report(m));
            App.Quit();
            return;
        }
        await App.ShowAsync(new ContentDialog
        {
            Title = "Some recorders are still in place",
            Content = new TextBlock { Text = string.Join("\n", left) + "\n\nClose any game named here, then select Remove recorders again.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            CloseButtonText = "OK"
        });
    }
}
