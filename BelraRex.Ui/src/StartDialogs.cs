/*
 * Runs the dialogs shown at startup, plus the support popup and the old shader cache questions.
 * WhenShown picks a first-run or later-run flow and runs it once, when the main window first
 * opens. The flow passes the asker methods here to StartFlow; each asker builds a ContentDialog
 * and turns its result into a bool, an enum or a WelcomeAnswer, or null when nothing was answered.
 * Two static flags are shared: dialogShown, set whenever a dialog from here appears, holds back
 * the support popup, and askingOldPlans keeps the old-cache question from running twice at once.
 */
namespace BelraRex.Ui;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;

/// <summary>Welcome, what's-new and support.</summary>
internal static class StartDialogs
{
    /// <summary>
    /// dialogShown is set by TryShowAsync, AskAsync and AskBeforeWarmAsync, read only by
    /// AskSupportAsync, and never cleared. askingOldPlans is set and cleared only in
    /// AskOldPlansAsync.
    /// </summary>
    private static bool dialogShown, askingOldPlans;

    /// <summary>
    /// Only builds the flow and subscribes to Opened; no dialog is shown until the window has
    /// opened.
    /// </summary>
    public static void WhenShown(Avalonia.Controls.Window main)
    {
        IBelraRex core = Host.Core;
        Func<Task> run;
        if (!core.Settings.WelcomeSeen)
        {
            // On first run the result of AtStart is discarded. Later runs make the same call with
            // false and show whatever it returns.
            WhatsNew.AtStart(Host.Store, true, AppVersion.Current, null);
            // Started now, so the welcome content loads while the window opens. AskWelcomeAsync
            // awaits it and falls back to WelcomeContent.Default on null.
            Task<WelcomeContent> fetch = WelcomeContent.FetchAsync();
            // First run: the welcome, then sign-in when WelcomeAsync returns true, then the
            // traversal question.
            run = async () => { if (await StartFlow.WelcomeAsync(core, () => AskWelcomeAsync(fetch))) App.SignInWithPatreon(); await StartFlow.TraversalAsync(core, AskTraversalAsync); };
        }
        else
        {
            // Later runs, each step awaited in turn: the StartFlow questions, traversal, what's
            // new (only when AtStart returns something), and last the support popup.
            run = async () => { await StartFlow.QuestionsAsync(core, AskActiveCheckAsync, AskDiagnosticsAsync); await StartFlow.TraversalAsync(core, AskTraversalAsync); var news = WhatsNew.AtStart(Host.Store, false, AppVersion.Current, null); if (news != null) await TryShowAsync(WhatsNewDialog.Build(news)); await AskSupportAsync(main); };
        }
        async void opened(object? sender, EventArgs e)
        {
            // Unsubscribes before anything else, so the flow runs only once even if Opened fires
            // again. Being async void, the handler is not awaited by whoever raises Opened.
            main.Opened -= opened;
            // Stamps the first-use time only once, and only when AppStore.Moved is null.
            if (AppStore.Moved == null && !core.Settings.SupportFirstUse.HasValue)
                SaveSupport(core, core.Settings with { SupportFirstUse = DateTimeOffset.UtcNow });
            await run();
        }
        main.Opened += opened;
    }

    /// <summary>
    /// Makes a single attempt with no waiting. If TryShowDialog gives null, it awaits
    /// DialogLayer.Dropped and returns null; AskAsync instead waits for a free slot.
    /// </summary>
    private static async Task<ContentDialogResult?> TryShowAsync(ContentDialog dialog)
    {
        Task<ContentDialogResult>? shown = App.Main.TryShowDialog(dialog);
        if (shown == null) { await DialogLayer.Dropped(dialog); return null; }
        dialogShown = true;
        return await shown;
    }

    /// <summary>Waits until no other dialog is up, then shows this one.</summary>
    private static async Task<ContentDialogResult?> AskAsync(ContentDialog dialog)
    { dialogShown = true; return await App.Main.Dialogs.ShowWhenFreeAsync(dialog); }

    private static async Task AskSupportAsync(Avalonia.Controls.Window main)
    {
        try
        {
            // Gives up early when the core isn't a concrete BelraRex, when AppStore.Moved is set,
            // or when TimeToAsk says no.
            if (Host.Core is not BelraRex k || AppStore.Moved != null
                || !SupportPopup.TimeToAsk(k.Settings, DateTimeOffset.UtcNow))
                return;
            // Polls at most 30 times, ListCheckEvery apart, while a game runs. After that it goes
            // on anyway, and the fresh gameRunning value is passed to Due. Core calls run on the
            // thread pool.
            for (var i = 0; i < 30 && await Task.Run(() => k.GameRunning()); i++)
                await Task.Delay(SupportPopup.ListCheckEvery);
            bool earned = await Task.Run(() => SupportPopup.Earned(k.Games, k.Store.LoadGame));
            bool gameRunning = await Task.Run(() => k.GameRunning());
            // Busy if the Busy lock is held, a compile is running, or any queue item that isn't a
            // plan check is active per Fmt.Active.
            bool busy = Busy.IsHeld() || k.Compiling || k.Queue.Any(q => !q.PlanCheck && Fmt.Active(q));
            // Shows only if no dialog from here appeared this session, the window is visible and
            // not minimized, Due agrees, and TryShowDialog returns a task, which is bound to
            // dialog.
            if (!dialogShown && main.IsVisible && main.WindowState != Avalonia.Controls.WindowState.Minimized
                && SupportPopup.Due(k.Settings, DateTimeOffset.UtcNow, App.Account.SignedIn, gameRunning, busy, earned)
                && App.Main.TryShowDialog(SupportDialog()) is { } dialog)
            {
                // Saved as soon as the dialog appears, before any answer, so the ask counts even
                // if it is never answered.
                SaveSupport(k, SupportPopup.Asked(k.Settings, DateTimeOffset.UtcNow));
                ContentDialogResult result = await dialog;
                // None (the X) leaves it asked but not answered. Either button saves Answered, and
                // only Primary opens the support page.
                if (result == ContentDialogResult.None) return;
                SaveSupport(k, SupportPopup.Answered(k.Settings));
                if (result == ContentDialogResult.Primary)
                    await main.Launcher.LaunchUriAsync(new("https://www.patreon.com/example"));
            }
        }
        catch (Exception ex)
        {
            Host.Log?.Report($"the support popup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Assigning Settings can throw. The error is logged and swallowed, so a failed save never
    /// breaks the dialog flow.
    /// </summary>
    private static void SaveSupport(IBelraRex core, Settings s)
    { try { core.Settings = s; } catch (Exception ex) { Host.Log?.Report($"the support popup's state wasn't saved: {ex.Message}"); } }

    /// <summary>
    /// Primary means support, Secondary means stop asking, and the X gives None, which
    /// AskSupportAsync treats as no answer.
    /// </summary>
    public static ContentDialog SupportDialog() => new()
    {
        Title = "Enjoying BelraRex?",
        Content = "If it's been useful to you, you can support it on Patreon.",
        PrimaryButtonText = "Okay, you earned it, take my money",
        SecondaryButtonText = "Stop bothering me, shader man",
        ShowsX = true,
        StackedButtons = true
    };

    /// <summary>
    /// A null result from AskAsync gives a null answer; any other result goes through the closure
    /// that Welcome returns.
    /// </summary>
    private static async Task<WelcomeAnswer?> AskWelcomeAsync(Task<WelcomeContent> fetch)
    {
        (ContentDialog dialog, Func<ContentDialogResult, WelcomeAnswer> answer) = Welcome(await fetch ?? WelcomeContent.Default);
        Host.Log?.Report("first-run welcome: opening");
        ContentDialogResult? result = await AskAsync(dialog);
        Host.Log?.Report($"first-run welcome: closed ({result})");
        return result is { } r ? answer(r) : null;
    }

    /// <summary>The welcome that opens the first-run queue; the last two ticks, after its title, body words and link, answer the two first launch questions as well, so none is asked later.</summary>
    public static (ContentDialog Dialog, Func<ContentDialogResult, WelcomeAnswer> Answer) Welcome(WelcomeContent c)
    {
        // Each paragraph becomes a wrapped TextBlock, followed by the link only when the content
        // has one.
        var panel = new StackPanel { Spacing = 12 };
        foreach (string p in c.Paragraphs) panel.Children.Add(new TextBlock { Text = p, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (c.Link is { } link) panel.Children.Add(new HyperlinkButton { Content = link.Text, NavigateUri = new(link.Url), Padding = new(0) });
        // The record tick appears unless the core is a BelraRex whose AwaitsWelcome is false; its
        // null then passes through as a null answer for recording.
        CheckBox? record = (Host.Core is not BelraRex { AwaitsWelcome: false }
            ? new CheckBox { IsChecked = BelraRex.RecorderTicked && Host.Core.Settings.RecordAllGames,
                             Content = new TextBlock { Text = "Record in all compatible games", TextWrapping = Avalonia.Media.TextWrapping.Wrap } }
            : null);
        // Given an automation name because its content is a TextBlock, not a plain string.
        if (record != null) { Avalonia.Automation.AutomationProperties.SetName(record, "Record in all compatible games"); panel.Children.Add(record); }
        // Only the share caption comes from the content. All three start unticked through Box.
        CheckBox share = Box(c.Share),
                 diagnostics = Box("Share diagnostics to help fix problems"),
                 active = Box("Send an anonymous daily check", "Helps us count active installs so we can size our servers. Once a day, the app's version and GPU vendor, no identifier.");
        panel.Children.AddRange(new Control[] { share, diagnostics, active });
        var dialog = new ContentDialog
        {
            Title = c.Title,
            Content = panel,
            PrimaryButtonText = c.SignIn,
            CloseButtonText = c.Dismiss,
            DefaultButton = ContentDialogButton.Primary,
        };
        // The ticks are read when the closure is called, after the dialog closes. Example: share
        // ticked and sign-in pressed gives (true, false, false, true, record), and record is null
        // when no record tick was shown.
        return (dialog, result => new WelcomeAnswer(share.IsChecked == true, diagnostics.IsChecked == true,
                                                    active.IsChecked == true, result == ContentDialogResult.Primary, record == null ? null : record.IsChecked == true));
    }

    /// <summary>An unticked tick, and its caption under it.</summary>
    private static CheckBox Box(string text, string? caption = null)
    {
        // The caption is a second, smaller line styled by the Caption class.
        var line = new StackPanel { Spacing = 2, Children = { new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap } } };
        if (caption != null) line.Children.Add(new TextBlock { Text = caption, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "Caption" } });
        var box = new CheckBox { IsChecked = false, Content = line };
        // The automation name is the main text only, without the caption.
        Avalonia.Automation.AutomationProperties.SetName(box, text);
        return box;
    }

    /// <summary>
    /// Primary gives true, any other button false, and a dialog that was never shown gives null.
    /// </summary>
    private static async Task<bool?> AskActiveCheckAsync()
        => await AskAsync(ActiveCheckDialog()) is ContentDialogResult r ? r == ContentDialogResult.Primary : null;

    /// <summary>
    /// With no default button, Enter picks neither answer.
    /// </summary>
    public static ContentDialog ActiveCheckDialog() => new()
    {
        Title = "Anonymous daily check",
        Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Once a day BelraRex can tell our server that an install is active, with "
                         + "its version and GPU vendor and no identifier. This helps us count active "
                         + "installs so we can size our servers. It's off until you turn it on.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                new TextBlock { Text = "Change it any time in Settings.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "Caption" } },
            },
        },
        PrimaryButtonText = "Turn it on",
        CloseButtonText = "Keep it off",
        DefaultButton = ContentDialogButton.None,
    };

    /// <summary>
    /// Primary maps to Global, any other button to Off, and a dialog that was never shown to null.
    /// </summary>
    private static async Task<TraversalMode?> AskTraversalAsync()
        => await AskAsync(TraversalDialog(TraversalFix.LowVram(Host.Core.Vendor.Gpu))) is ContentDialogResult r
            ? (r == ContentDialogResult.Primary ? TraversalMode.Global : TraversalMode.Off) : null;

    /// <summary>The traversal smoothing question. On a low-VRAM adapter the fix can't be recommended: the requirement becomes a warning in warning colour, and keeping it off becomes the default.</summary>
    public static ContentDialog TraversalDialog(bool? lowVram) => new()
    {
        Title = "Traversal stutter fix (experimental)",
        Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // A null lowVram is treated like false: the recommendation line shows and no
                    // button is the default.
                    Text = "I've been investigating for a while and working on a potential fix for big "
                         + "traversal stutters and I found a way that seems to reduce the big spikes a lot.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "BelraRex can try to reduce the stutter when a game streams in a new area. "
                         + "Experimental, and only in games with the recorder.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                lowVram == true
                    ? new TextBlock { Text = "Your GPU reports 8 GB of VRAM or less. Games may crash with the fix enabled.",
                                      TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("WarnBrush") }
                    : new TextBlock { Text = "Recommended for GPUs with more than 8 GB of VRAM.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Change it any time in Settings, or turn it off for one game on its page.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Classes = { "Caption" },
                },
            },
        },
        PrimaryButtonText = "Enable for all games",
        CloseButtonText = "Keep it off",
        DefaultButton = lowVram == true ? ContentDialogButton.Close : ContentDialogButton.None,
    };

    /// <summary>Shows the notice on the UI thread once no other dialog is up, retrying until it's shown or closed. True for the primary button, false for the others, null where it couldn't be asked or was closed.</summary>
    public static Task<bool?> AskBeforeWarmAsync((string Title, string Body, bool StartIt) n, CancellationToken close)
    {
        // Continuations run asynchronously, so code awaiting the answer doesn't run inline inside
        // the dialog code on the UI thread.
        var answer = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the work can't be queued to the UI thread, the answer is null at once.
        if (!Host.Ui.TryEnqueue(async () =>
        {
            try
            {
                // Answers null without showing anything when already cancelled or the window is
                // hidden or minimized.
                if (close.IsCancellationRequested || !App.Main.IsVisible || App.Main.WindowState == Avalonia.Controls.WindowState.Minimized)
                { answer.TrySetResult(null); return; }
                ContentDialog dialog = OldPlansDialog(n);
                // On cancellation the dialog is hidden on the UI thread. The registration is
                // disposed when the lambda ends.
                using var _ = close.Register(() => Host.Ui.TryEnqueue(dialog.Hide));
                Task<ContentDialogResult>? shown = App.Main.TryShowDialog(dialog);
                // Retries every 250 ms while another dialog blocks the slot, stopping on
                // cancellation.
                while (shown == null && !close.IsCancellationRequested)
                { await Task.Delay(250); if (!close.IsCancellationRequested) shown = App.Main.TryShowDialog(dialog); }
                // Set only when the dialog actually appeared.
                dialogShown |= shown != null;
                ContentDialogResult? result = shown == null ? null : await shown;
                // Cancellation wins: a dialog closed through close gives null even if a button
                // result came back.
                answer.TrySetResult(result == null || close.IsCancellationRequested ? null : result == ContentDialogResult.Primary);
            }
            catch (Exception ex) { answer.TrySetException(ex); }
        })) answer.TrySetResult(null);
        return answer.Task;
    }

    /// <summary>Asks about the first game with shader cache left by earlier versions; deleting it reports a failed delete.</summary>
    public static async Task AskOldPlansAsync(BelraRex k)
    {
        // Only one at a time
        if (askingOldPlans) return;
        // Set before the first await and cleared in finally, so an exception or an early return
        // still frees it.
        askingOldPlans = true;
        try
        {
        (string id, (string path, string text, bool compile)? notice) = await Task.Run(() => k.Games
            .Select(s => (s.Game.Id, Notice: k.OldPlansNotice(s.Game.Id))).FirstOrDefault(a => a.Notice != null));
        // Uses only the first game with a notice. No notice, or a dialog that couldn't be shown,
        // ends here with nothing recorded.
        if (notice is not { } n || await TryShowAsync(OldPlansDialog(n)) is not { } result) return;
        bool clear = result == ContentDialogResult.Primary;
        // The second argument is true when the user chose to keep the cache.
        await Task.Run(() => k.OldPlansAnswered(id, !clear));
        if (!clear) return;
        string? failure;
        // A count above zero means success. Zero gives the fixed message, and an exception gives
        // its own message.
        try { failure = await Task.Run(() => k.DeleteOrphanedD3DSCache(id) > 0) ? null : "No earlier versions' shader cache could be deleted."; }
        catch (Exception ex) { failure = ex.Message; }
        if (failure != null) await TryShowAsync(new ContentDialog { Title = "Couldn't clear the cache", Content = failure, CloseButtonText = "OK" });
        }
        finally { askingOldPlans = false; }
    }

    /// <summary>
    /// The title shows the notice's path, and the primary label mentions compiling only when the
    /// notice asks for it.
    /// </summary>
    public static ContentDialog OldPlansDialog((string Path, string Text, bool Compile) n) => new()
    {
        Title = n.Path,
        Content = new TextBlock { Text = n.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        PrimaryButtonText = n.Compile ? "Delete and compile" : "Delete",
        CloseButtonText = "Keep it",
        DefaultButton = ContentDialogButton.Close,
    };

    /// <summary>
    /// The default is Close, so Enter declines sharing.
    /// </summary>
    private static async Task<bool?> AskDiagnosticsAsync()
        => await AskAsync(new()
        {
            Title = "Share diagnostics to help fix problems?",
            Content = "When a compile fails, send its error codes, once per compile. You can change this in Settings.",
            PrimaryButtonText = "Share diagnostics",
            CloseButtonText = "No thanks",
            DefaultButton = ContentDialogButton.Close,
        }) is ContentDialogResult r ? r == ContentDialogResult.Primary : null;
}
