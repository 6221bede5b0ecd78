/*
 * Code-behind for the settings page: it binds a settings view model and an account view model to
 * the markup, routes button clicks to them, and keeps the controls in step with them. While the
 * page is loaded, both models watch for changes and core game-state events are coalesced into one
 * games refresh, and unloading undoes all three. The channel combo box is set from the account
 * model at background priority, and a short refreshing window keeps selection churn from being
 * written back. Other methods switch the card grid between one and two columns, build dialogs and
 * scroll to named sections.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Pages;

public sealed partial class SettingsPage : UserControl
{
    readonly Coalesced refresh;
    /// <summary>
    /// True from the moment the account model hands over a new channel label list until a
    /// background-priority post clears it; OnChannelPicked ignores selection changes during that
    /// window.
    /// </summary>
    bool refreshing;
    /// <summary>
    /// Last label list seen, compared by reference, so only a replaced list, not any property
    /// change, opens the refreshing window.
    /// </summary>
    object? shownChannels;

    public SettingsVm Vm { get; } = new();
    public AccountVm Patreon { get; } = new();

    public SettingsPage()
    {
        InitializeComponent();
        DataContext = Vm;
        Patreon.PropertyChanged += (_, _) =>
        {
            if (refreshing || ReferenceEquals(Patreon.ChannelLabels, shownChannels)) return;
            shownChannels = Patreon.ChannelLabels;
            refreshing = true;
            Dispatcher.UIThread.Post(() => refreshing = false, DispatcherPriority.Background);
        };
        AccountPart.DataContext = Patreon;
        RemoveRecordersPart.IsVisible = !OperatingSystem.IsMacOS();
        // Game-state events from the core go through this object, so a burst of them is coalesced
        // before GamesChanged runs on the UI.
        refresh = new Coalesced(Host.Ui, Vm.GamesChanged);
        Vm.PropertyChanged += (_, _) => Patreon.Refresh();
        // Deferred to background priority so the combo box gets the index after it has taken any
        // new items; SetCurrentValue keeps a binding on SelectedIndex in place.
        Patreon.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(
            () => ChannelBox.SetCurrentValue(ComboBox.SelectedIndexProperty, Patreon.ChannelIndex),
            DispatcherPriority.Background);
        Cards.SizeChanged += (_, e) => { if (e.WidthChanged) FitCards(); };
        PropertyChanged += (_, e) => { if (e.Property == FontSizeProperty) FitCards(); };
    }

    void FitCards()
    {
        // Narrow when each of two columns would be under 26 font-size units wide; at FontSize 14
        // the limit is 364, so a width of 700 with spacing 20 gives 340 and is narrow.
        var narrow = (Cards.Bounds.Width - Cards.ColumnSpacing) / 2 < FontSize * 26;
        // Returns early when the layout already matches, so resizes only rebuild the grid when the
        // mode flips.
        if (narrow == Scroller.Classes.Contains("Narrow")) return;
        Scroller.Classes.Set("Narrow", narrow);
        Cards.ColumnDefinitions = new(narrow ? "*" : "*,*");
        Cards.RowDefinitions = new(narrow ? "Auto,Auto,Auto,Auto" : "Auto,Auto");
        // Wide places child i at row i / 2, column i % 2 (2×2); narrow stacks child i at row i in
        // one column.
        for (var i = 0; i < Cards.Children.Count; i++)
        {
            Grid.SetColumn(Cards.Children[i], narrow ? 0 : i % 2);
            Grid.SetRow(Cards.Children[i], narrow ? i : i / 2);
        }
    }

    void OnChanged(Core.GameState _) => refresh.Request();

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Paired with OnUnloaded, so the watchers and the GameChanged handler are active only
        // while the page is in the tree.
        Patreon.Watch(true);
        Vm.Watch(true);
        Host.Core.GameChanged += OnChanged;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        Patreon.Watch(false);
        Vm.Watch(false);
        Host.Core.GameChanged -= OnChanged;
    }

    void OnSignIn(object? _, RoutedEventArgs __) => AccountVm.SignIn();
    void OnCancelSignIn(object? _, RoutedEventArgs __) => AccountVm.CancelSignIn();
    void OnRefreshAccount(object? _, RoutedEventArgs __) => AccountVm.RefreshStatus();
    void OnSignOut(object? _, RoutedEventArgs __) => AccountVm.SignOut();
    void OnBackToStable(object? _, RoutedEventArgs __) => AccountVm.BackToStable();

    void OnChannelPicked(object? _, SelectionChangedEventArgs __)
    {
        if (!refreshing) Patreon.ChannelIndex = ChannelBox.SelectedIndex;
    }

    public void PickChannel(int index) => ChannelBox.SelectedIndex = index;

    void OnShare(object? _, RoutedEventArgs __) => Answer(true);
    void OnNotNow(object? _, RoutedEventArgs __) => Answer(false);
    void Answer(bool share)
    {
        AccountVm.AnswerSharing(share);
        Vm.Refresh();
    }

    /// <summary>
    /// Passed into the view model as its confirmation callback; the Close button is the dialog's
    /// default.
    /// </summary>
    static Task<bool> Confirm(string title, string text, string yes)
        => App.ConfirmAsync(title, text, yes, ContentDialogButton.Close);

    async void OnApply(object? _, RoutedEventArgs __) => await Vm.ApplyLimitAsync(Confirm);
    async void OnApplyAuto(object? _, RoutedEventArgs __) => await Vm.ApplyAutoAsync(Confirm);
    async void OnShaderCleanup(object? _, RoutedEventArgs __) => await Vm.ApplyShaderCleanupAsync();

    public static ContentDialog AntiCheatDetailsDialog() => new()
    {
        Title = "Recording in games with anti-cheat",
        CloseButtonText = "Close",
        Content = "For one session, BelraRex puts its recorder (a d3d12.dll) next to the game's exe.\n\n"
            + "BelraRex removes every file it places when the game exits, or after a crash at your next logon.\n\n"
            + "Enabling the recorder in games with anti-cheat is at your own risk. BelraRex isn't responsible for bans.",
    };

    async void OnAntiCheatDetails(object? _, RoutedEventArgs __)
        => await App.ShowAsync(AntiCheatDetailsDialog(), null);

    async void OnRemoveRecorders(object? _, RoutedEventArgs __)
        => await Vm.RemoveRecordersAsync(Confirm);

    // The games kept aside, each removable on its own.
    public ContentDialog ManageKeptDialog()
    {
        var rows = new StackPanel { Spacing = 10 };
        // The list is read once when the dialog is built; each Remove drops that game's cache and
        // deletes only its own row.
        foreach (var g in SettingsVm.KeptGames)
        {
            var row = new Grid { ColumnSpacing = 12, ColumnDefinitions = new("*,Auto") };
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(new TextBlock { Text = g.Game.Name, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var size = new TextBlock { Text = Fmt.KeptSize(g.Kept) };
            size.Classes.Add("Secondary");
            info.Children.Add(size);
            row.Children.Add(info);
            var remove = new Button { Content = "Remove", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            remove.Click += (_, _) =>
            {
                Host.Core.DropKeptCache(g.Game.Id);
                rows.Children.Remove(row);
                // The page behind this one still lists the caches.
                Vm.Refresh();
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            rows.Children.Add(row);
        }
        var content = new StackPanel { Spacing = 14, MinWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = "Removing frees the space. The game is kept again after its next compile.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        content.Children.Add(new ScrollViewer { MaxHeight = 360, Content = rows });
        return new ContentDialog
        {
            Title = "Kept aside",
            CloseButtonText = "Close",
            Content = content,
        };
    }

    async void OnManageKept(object? _, RoutedEventArgs __)
        => await App.ShowAsync(ManageKeptDialog(), null);

    public void ScrollToEnd() => Scroller.ScrollToEnd();

    public void ScrollToPatreon() => ScrollTo(PatreonCard, -16);

    // How far the scroller has moved.
    public double ScrolledBy => Scroller.Offset.Y;

    // Lands the New shaders header near the top.
    public void ScrollToNewShaders() => ScrollTo(NewShadersHeader, 40);

    public void ScrollToTraversal() => ScrollTo(TraversalLabel, 300);

    public void ScrollToCompactUi() => ScrollTo(CompactUiBox, 300);

    /// <summary>
    /// Takes the element's top in content coordinates and scrolls so it sits offset pixels below
    /// the viewport top; a negative offset scrolls it past the top. The target is clamped to 0
    /// through extent minus viewport, with Math.Max keeping that upper bound from going negative
    /// when content is shorter than the viewport. For example, p.Y 1000 with offset 300 asks for
    /// 700, and extent 1200 with viewport 600 caps it at 600. Nothing happens when TranslatePoint
    /// returns null.
    /// </summary>
    void ScrollTo(Control element, double offset)
    {
        // Coordinates in the control that the scroller's content holds.
        if (element.TranslatePoint(default, Scroller.Content as Control) is { } p)
            Scroller.Offset = new(0, Math.Clamp(p.Y - offset, 0,
                Math.Max(0, Scroller.Extent.Height - Scroller.Viewport.Height)));
    }
}
