/*
 * Shows the shader cache inventory held by a CacheVm and lets the user open cache folders and
 * delete single items, whole groups, old driver files or everything. Game changes and icon changes
 * reach the view model through two Coalesced objects, each built over Host.Ui and one of the view
 * model's change handlers. The page subscribes to those events when it loads and unsubscribes when
 * it unloads. Every delete path builds a confirmation dialog first, and it calls Vm.DeleteAsync
 * only when the result is Primary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Pages
{
    public sealed partial class CachePage : UserControl
    {
        public CacheVm Vm { get; }

        /// <summary>
        /// Both are created in the constructor and used only through Request, which the Host event
        /// handlers call.
        /// </summary>
        private readonly Coalesced games;
        private readonly Coalesced icons;

        public CachePage()
        {
            Vm = new CacheVm();
            InitializeComponent();
            DataContext = Vm;
            // These need Vm's handlers, so they come after Vm is created.
            games = new Coalesced(Host.Ui, Vm.GamesChanged);
            icons = new Coalesced(Host.Ui, Vm.IconsChanged);
        }

        /// <summary>
        /// The GameState is ignored, so any game change just requests a games update.
        /// </summary>
        private void OnGame(Core.GameState _) => games.Request();

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Subscribing here and removing the same handlers in OnUnloaded ties the subscriptions
            // to the time the page is in the tree, so a reload does not add a second copy.
            Host.Core.GameChanged += OnGame;
            Host.Icons.Changed += icons.Request;
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            base.OnUnloaded(e);
            Host.Core.GameChanged -= OnGame;
            Host.Icons.Changed -= icons.Request;
        }

        public void ScrollToEnd() => Scroller.ScrollToEnd();

        public void ScrollToTop() => Scroller.ScrollToHome();

        private void OnRefresh(object _, RoutedEventArgs __) => Vm.Refresh();

        /// <summary>
        /// Folders resolve in this order: a string Tag on the control, then a row with exactly one
        /// folder, then a flyout listing every folder of the row. For example, a row whose Folders
        /// are "A" and "B" shows two menu items.
        /// </summary>
        private void OnOpenFolder(object sender, RoutedEventArgs _)
        {
            if (sender is not Control row) return;

            string? tagged = row.Tag as string;
            if (tagged is not null) { Open(tagged); return; }

            IReadOnlyList<string>? dataFolders = (row.DataContext as CacheItemRow)?.Folders;
            if (dataFolders is { Count: 1 }) { Open(dataFolders[0]); return; }

            if (row.DataContext is not CacheItemRow itemRow) return;
            var menu = new MenuFlyout();
            foreach (string dir in itemRow.Folders)
            {
                var item = new MenuItem { Header = dir };
                // Each loop iteration gets its own dir, so each menu item opens its own folder.
                item.Click += (_, _) => Open(dir);
                menu.Items.Add(item);
            }
            menu.ShowAt(row);
        }

        private static void Open(string dir)
        {
            // Empty or missing paths are ignored. With UseShellExecute, the shell opens the
            // folder, and the returned Process is disposed at once.
            if (dir.Length > 0 && System.IO.Directory.Exists(dir))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true })?.Dispose();
        }

        private void OnDeleteItem(object sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not CacheItemRow row) return;
            // The task is discarded, so the handler returns while the dialog is still open.
            _ = Confirm($"Delete {row.Name} ({row.Size})?", row.Kind, [row.Item], "Delete");
        }

        private void OnDeleteGroup(object sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not CacheGroupRow row) return;
            // A group delete covers all the items in the group.
            _ = Confirm($"Delete {row.Title} ({row.Size})?", row.Group.Kind, row.Group.Items);
        }

        // The button names its object; the title mirrors it and the consequence is our one sentence.
        private void OnFreeOldDriver(object _, RoutedEventArgs __) =>
            _ = Confirm($"{Vm.FreeText} the new driver no longer uses?",
                        CacheGroupKind.OldGpuDriver, Vm.OldDriverItems, action: "Free");

        private async Task Confirm(string title, CacheGroupKind kind, IReadOnlyList<CacheItem> items,
            string action = "Delete")
        {
            var body = new TextBlock
            {
                Text = CacheVm.Consequence(kind, items),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            var dialog = App.Confirm(title, body, action, ContentDialogButton.Close);
            // Any result other than Primary leaves the items untouched.
            if (await App.ShowAsync(dialog) is ContentDialogResult.Primary)
                await Vm.DeleteAsync(items);
        }

        private async void OnClearEverything(object _, RoutedEventArgs __)
        {
            CacheInventory? inv = Vm.Inventory;
            // With no inventory loaded yet, there is nothing to clear.
            if (inv is null) return;

            (ContentDialog dialog, CheckBox others) = ClearEverythingDialog(inv);
            if (await App.ShowAsync(dialog) is ContentDialogResult.Primary)
                await Vm.DeleteAsync(inv.Everything(others.IsChecked ?? false));
        }

        // The checkbox changes the warning, so it lives here.
        public static (ContentDialog Dialog, CheckBox Others) ClearEverythingDialog(CacheInventory inv)
        {
            // The warning starts without Others, which matches the checkbox's initial unchecked
            // state.
            var warning = new TextBlock
            {
                Text = Core.App.BelraRex.EverythingWarning(inv, includeOthers: false),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            var others = new CheckBox
            {
                Content = $"Also delete {"Other apps and games".ToLowerInvariant()} "
                        + $"({Format.Bytes(inv.Bytes(CacheGroupKind.Others))})",
            };
            // Toggling the box rebuilds the warning so it matches what will be deleted.
            others.IsCheckedChanged += (_, _) =>
                warning.Text = Core.App.BelraRex.EverythingWarning(inv, others.IsChecked ?? false);

            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(warning);
            body.Children.Add(others);
            body.Children.Add(new TextBlock
            {
                Text = "Files in use are skipped.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            // The checkbox is returned so the caller can read its final state after the dialog
            // closes.
            return (App.Confirm("Clear every shader cache?", body, "Clear everything", ContentDialogButton.Close), others);
        }
    }
}
