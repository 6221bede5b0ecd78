using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using BelraRex.App.Design;
using BelraRex.Core.App;
using BelraRex.Ui.Controls;
using BelraRex.Ui.Models;
using BelraRex.Ui.Platform;

namespace BelraRex.Ui;

/// <summary>
/// The Avalonia application: the theme, the services the pages read through <see cref="Host"/>,
/// the gate, the main window, the tray and the ways out.
/// </summary>
public sealed partial class App : Application
{
    /// <summary>True once the main window is open; a failure after that is no failed start.</summary>
    public static bool Started { get; private set; }

    /// <summary>The main window.</summary>
    public static MainWindow Main { get; private set; }

    /// <summary>The gate window of a pre-release, while it is up.</summary>
    internal static GateWindow? Gate { get; private set; }

    /// <summary>The account the gate and the Settings page sign in with; signing out puts a fresh one in its place.</summary>
    public static Account Account => Host.Account;

    /// <summary>Set when the start failed: the app then only shows that.</summary>
    public static StartFailure? Failed { get; set; }

    /// <summary>Shows a passing hint as a notification, where the platform has them.</summary>
    public static Action<string, string>? Hint { get; set; }

    /// <summary>The app's own asset of this name.</summary>
    public static Uri Asset(string name) => new("avares://BelraRex/Assets/" + name);

    /// <summary>
    /// Selawik is the app's text font; Inter, which Avalonia serves, stands in for it here.
    /// </summary>
    public static AppBuilder WithSelawik(AppBuilder builder) => builder.WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "avares://Avalonia.Fonts.Inter/Assets#Inter" });

    private static AppLog? log;
    private static IClassicDesktopStyleApplicationLifetime? desktop;
    private static readonly QuitFlow Flow = new();
    private static ShutdownGuard? guard;
    private static NativeMenuItem? quitItem;
    private TrayIcon? tray;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            desktop = d;
            if (Failed is { } failure) d.MainWindow = new StartFailedWindow(failure);
            else Start(d.Args ?? [], AlphaGate.Needed(AppVersion.Current));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Sets every <see cref="Host"/> service before any page is built, then opens the window.</summary>
    /// <param name="preRelease">A pre-release build: the gate comes first, and the scan waits for it to open.</param>
    internal void Start(string[] args, bool preRelease = false)
    {
        Host.Ui = new UiThread();
        Host.Icons = new Icons();
        if (Program.IsDesignRun(args))
        {
            // A design run: the design core, no data folder, no account, no identity.
            var fake = new FakeBelraRex();
            Host.Core = fake;
            Host.Design = new FakeDesign(fake);
            Host.Account = new Account();
            OpenMain(false, design: true);
            return;
        }

        var dir = AppStore.DefaultDir;
        Host.Store = new AppStore(dir);
        Host.Log = log = new AppLog(dir);
        // The launchers' entries passed over are said in the support log too.
        global::BelraRex.Core.Games.GameFiles.Log = log.Report;
        log.Start(string.Join(" ", args));
        Host.Account = new Account();
        var core = new global::BelraRex.Core.App.BelraRex(Host.Store) { Log = log };
        Host.Core = core;
        // A before/after that moves into Done opens its report card.
        var watch = new BeforeAfterWatch(core.Games);
        core.GameChanged += g => Dispatcher.UIThread.Post(() => { if (watch.Changed(g).ResultReady) _ = ReportWindow.OpenAsync(g.Game.Id); });
        // The scan with its fetches, and what follows it; a pre-release runs them once its gate opens.
        void Scan()
        {
            // A sign-in start runs its pass: the scan, and off Windows the driver check after it.
            var pass = SignInStart.For(args, OperatingSystem.IsWindows());
            if (core.Settings.ScanAtStart || pass != SignInStart.Pass.None) _ = core.ScanAsync(CancellationToken.None);
            // A start after a driver update does what the settings choose for the games compiled for the old one, or asks.
            if (pass == SignInStart.Pass.ScanThenDriverCheck || args.Contains("--driver-updated"))
                _ = core.ScanAsync(CancellationToken.None).ContinueWith(_ => { core.ApplyDriverUpdateMode(); new DriverNotice(Notifications.Driver).Show(core); }, TaskScheduler.Default);
        }
        TextScale.Follow();
        Accent.Follow(this);
        Session.Watch(Host.Core, () => { }, () => { }, line => log.Report(line));
        // Shutdown and sleep wait for a compile to stop, where logind is there to ask.
        _ = GuardAsync(core);
        // Toasts where the platform has them; a click, or a later start's toast, does what it asks.
        if (Notifications.Register(a => Dispatcher.UIThread.Post(() => OnToast(a)))) Hint = Notifications.Hint;
        else log.Report($"notifications: {Notifications.Error}");
        foreach (var signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT })
            SignalHandlers.All.Add(PosixSignalRegistration.Create(signal, OnSignal));
        // A later start hands its arguments here: the window comes to the front.
        SingleInstance.Listen(_ => Dispatcher.UIThread.Post(ShowMain), a => Dispatcher.UIThread.Post(() => OnToast(a)));

        var hidden = args.Contains("--tray");
        if (preRelease)
        {
            // A pre-release opens only through the gate: signed in with standing, or not at all.
            var gate = Gate = new GateWindow(Account, dir, () => { Gate = null; Scan(); OpenMain(hidden); });
            if (desktop is not null) desktop.MainWindow = gate;
            gate.Opened += async (_, _) => await gate.StartAsync();
            return;
        }
        Scan();
        OpenMain(hidden);
    }

    private static async Task GuardAsync(BelraRex.Core.IBelraRex core)
    {
        if (await LogindLock.ConnectAsync() is { } logind) guard = new ShutdownGuard(core, logind, line => log?.Report(line));
    }

    private void OpenMain(bool hidden, bool design = false)
    {
        Main = new MainWindow();
        Main.Closing += OnClosing;
        // The first open asks what is still to ask: the welcome, the questions, what's new.
        if (!design) StartDialogs.WhenShown(Main);
        // The lifetime shows its main window as it starts, so a start that waits in the tray doesn't hand it over.
        if (desktop is not null && (!hidden || !Host.Platform.Tray)) desktop.MainWindow = Main;
        if (Host.Platform.Tray) AddTray();
        // A sign-in start waits in the tray; any other start shows the window.
        if (!hidden || tray is null) Main.Show();
        Started = true;
    }

    /// <summary>A notification's click: "compile-stale" compiles the games the driver left stale; any other brings the window.</summary>
    internal static void OnToast(IDictionary<string, string> args)
    {
        if (!args.TryGetValue("action", out var action) || action != "compile-stale")
        {
            ShowMain();
            return;
        }
        var stale = Host.Core.DriverStaleGames();
        foreach (var s in stale) Host.Core.Enqueue(s.Game.Id);
        if (stale.Count > 0) Host.Core.StartQueue();
    }

    private static void ShowMain()
    {
        // While the gate is up, it is what comes to the front.
        if (Gate is { } gate)
        {
            SingleInstance.ToFront(gate);
            return;
        }
        Main.Show();
        if (Main.WindowState == WindowState.Minimized) Main.WindowState = WindowState.Normal;
        SingleInstance.ToFront(Main);
    }

    private void AddTray()
    {
        var open = new NativeMenuItem("Open BelraRex");
        open.Click += (_, _) => ShowMain();
        var quit = quitItem = new NativeMenuItem(Flow.Label);
        quit.Click += (_, _) => Quit();
        tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(Asset("app.ico"))),
            ToolTipText = "BelraRex",
            Menu = new NativeMenu { Items = { open, quit } },
        };
        tray.Clicked += (_, _) => ShowMain();
        TrayIcon.SetIcons(this, [tray]);
    }

    // The close button: quit, hide to the tray, or close, as the settings and the tray allow.
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        switch (WindowClose.Of(Host.Core.Settings, Flow.Quitting, tray is not null))
        {
            case CloseAction.Hide:
                e.Cancel = true;
                Main.Hide();
                break;
            case CloseAction.Quit:
                e.Cancel = true;
                Quit();
                break;
            default:
                Main.SaveBounds();
                break;
        }
    }

    /// <summary>
    /// Quits: keeps the window's place, stops a compile and waits for it (a second Quit cuts the wait
    /// short), flushes the log and ends the app.
    /// </summary>
    public static async void Quit()
    {
        if (!Flow.Begin()) return;
        Main?.SaveBounds();
        Main?.Hide();
        ReportWindow.CloseAll();
        guard?.Quit();
        await Flow.StopAsync(Host.Core, () => { if (quitItem is not null) quitItem.Header = Flow.Label; });
        guard?.Dispose();
        Session.Quitting();
        Session.Dispose();
        if (log is not null) await log.FlushAsync(TimeSpan.FromSeconds(2));
        desktop?.Shutdown();
    }

    // SIGTERM or SIGINT: the same orderly way out as the tray's Quit.
    private static void OnSignal(PosixSignalContext context)
    {
        context.Cancel = true;
        if (log is not null) log.ExitReason = context.Signal.ToString();
        if (!Flow.Begin()) return;
        _ = new SignalQuit
        {
            Hide = () => { Main?.SaveBounds(); Main?.Hide(); ReportWindow.CloseAll(); },
            CallOff = () => guard?.Quit(),
            Flush = () => log?.FlushAsync(TimeSpan.FromSeconds(2)) ?? Task.CompletedTask,
            End = () => { guard?.Dispose(); Session.Quitting(); Session.Dispose(); desktop?.Shutdown(); },
        }.RunAsync(Host.Core, Host.Ui);
    }

    /// <summary>A yes-or-no dialog: the action on the primary button, Cancel beside it.</summary>
    public static ContentDialog Confirm(string title, Control body, string action, ContentDialogButton defaultButton) => new()
    {
        Title = title,
        Content = body,
        PrimaryButtonText = action,
        CloseButtonText = "Cancel",
        DefaultButton = defaultButton,
    };

    /// <summary>Asks in a <see cref="Confirm"/> dialog; true for the action.</summary>
    public static async Task<bool> ConfirmAsync(string title, string text, string action, ContentDialogButton defaultButton)
        => await ShowAsync(Confirm(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, action, defaultButton))
            == ContentDialogResult.Primary;

    /// <summary>Shows a dialog on the given layer, the main window's when none is given.</summary>
    public static Task<ContentDialogResult> ShowAsync(ContentDialog dialog, DialogLayer? on = null) => dialog.ShowAsync(on);

    /// <summary>Starts the sign-in with Patreon in the browser.</summary>
    public static async void SignInWithPatreon()
    {
        try
        {
            if (!await Account.SignInAsync()) Host.Log?.Report($"sign-in: {Account.Problem}");
        }
        catch (Exception e) { Host.Log?.Report($"sign-in failed: {e.Message}"); }
    }
}
