using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using BelraRex.Core.App;

namespace BelraRex.Ui;

/// <summary>
/// The alpha's gate, for an account without standing: sign in, quit, or get the
/// stable version.
/// </summary>
internal sealed class GateWindow : Window
{
    private readonly Account account;
    private readonly string dataDir;
    private readonly Action opened;
    private readonly TextBlock why = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button signIn = new() { Content = "Sign in with Patreon", Classes = { "accent" } };
    private int attempt;

    public GateWindow(Account account, string dataDir, Action opened)
    {
        this.account = account;
        this.dataDir = dataDir;
        this.opened = opened;

        Title = "BelraRex";
        CanResize = false;
        // Size follows the text-scale resources so larger text still fits.
        Bind(WidthProperty, this.GetResourceObservable("TextFit.520"));
        Bind(HeightProperty, this.GetResourceObservable("TextFit.300"));
        Icon = new WindowIcon(AssetLoader.Open(App.Asset("app.ico")));
        Bind(BackgroundProperty, this.GetResourceObservable("SolidBackgroundFillColorBaseBrush"));
        Bind(ForegroundProperty, this.GetResourceObservable("TextFillColorPrimaryBrush"));

        var quit = new Button { Content = "Quit" };
        quit.Click += (_, _) => Close();

        signIn.Click += async (_, _) => await OpenAsync(true);

        Content = new StackPanel
        {
            Margin = new Thickness(32),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = AlphaGate.Title, [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("TextSize.20"),
                                FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = AlphaGate.Intro, TextWrapping = TextWrapping.Wrap },
                why,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                 Children = { signIn, quit } },
                new HyperlinkButton { Content = "Get the stable version", NavigateUri = AlphaGate.StableUri,
                                      Padding = new Thickness(0) },
            },
        };
    }

    /// <summary>
    /// The first attempt does not sign in, so an account that already has standing gets through
    /// without a browser.
    /// </summary>
    public Task StartAsync() => OpenAsync(false);

    /// A line of a poll, or why the sign-in could not start: either way it is the
    /// only thing this window has to say and it is said in place.
    public void ShowLine(string line)
    {
        Why = line;
        // Only the too-old line keeps sign-in disabled, since signing in cannot help then; any
        // other line lets the user try again.
        signIn.IsEnabled = line != AlphaGate.TooOld;
    }

    private string Why
    {
        set
        {
            why.Text = value;
            // An empty line hides the text block rather than leaving a blank gap in the stack.
            why.IsVisible = value.Length > 0;
        }
    }

    /// One attempt at opening the gate. Only the latest attempt's result counts:
    /// it either opens the app or is shown as a line.
    private async Task OpenAsync(bool signIn)
    {
        // Each attempt takes a fresh number; a result that returns after a newer attempt began is
        // dropped, so a slow start-up check cannot override a sign-in.
        var mine = ++attempt;
        // While signing in the button stays enabled so the user can start again; the silent first
        // attempt disables it until a line is shown.
        this.signIn.IsEnabled = signIn;
        Why = signIn ? "Finish the sign-in in your browser." : "";

        var code = await AlphaGate.OpenAsync(account, dataDir, signIn);
        if (mine != attempt)
            return;
        // No code means the gate opened: the app is started before this window closes.
        if (code is null)
        {
            opened();
            Close();
        }
        else
        {
            ShowLine(code);
        }
    }
}
