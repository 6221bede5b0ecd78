using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

/// <summary>
/// The Patreon account on the Settings page: signed in or not, the sign-in under way, the update
/// channel the account's standing opens, and the ask to share recordings.
/// </summary>
public sealed class AccountVm : Bindable
{
    private static readonly string[] Channels = ["stable", "beta", "alpha"];
    private static CancellationTokenSource? signingIn;

    /// <summary>Raised when a sign-in, a refresh or an answer changed what the account shows.</summary>
    private static event Action? AccountChanged;

    private static Account? Account => Host.Account;
    private static Settings S { get => Host.Core.Settings; set => Host.Core.Settings = value; }

    private string[] labels = [];

    public AccountVm() => Refresh();

    public bool SignedIn => Account?.SignedIn == true;
    public bool SignedOut => !SignedIn && signingIn is null;
    public bool SigningIn => signingIn is not null;
    public string StatusText => SigningIn ? AlphaGate.Waiting : SignedIn ? "Signed in with Patreon." : Account?.Problem ?? "Not signed in.";

    /// <summary>The channels to pick from: beta and alpha only signed in. A new list whenever it changes.</summary>
    public IReadOnlyList<string> ChannelLabels => labels;

    /// <summary>The channel picked, as an index into <see cref="ChannelLabels"/>.</summary>
    public int ChannelIndex
    {
        get => Array.IndexOf(Channels, S.UpdateChannel ?? AppVersion.Current.Channel) is var i and >= 0 && i < labels.Length ? i : 0;
        set
        {
            if (value < 0 || value >= labels.Length || value == ChannelIndex) return;
            S = S with { UpdateChannel = Channels[value] };
            Changed();
        }
    }

    /// <summary>A pre-release build can go back to the stable channel.</summary>
    public bool ShowsBackToStable => AlphaGate.Needed(AppVersion.Current) || (S.UpdateChannel ?? "stable") != "stable";

    /// <summary>The ask to share recordings, until answered.</summary>
    public bool ShowsSharePrompt => !S.SharePromptDismissed && !S.ShareRecordings;

    public void Refresh()
    {
        var count = SignedIn ? Channels.Length : 1;
        if (labels.Length != count) labels = Channels.Take(count).Select(c => char.ToUpperInvariant(c[0]) + c[1..]).ToArray();
        Changed();
    }

    private void OnAccount() => Host.Ui.TryEnqueue(Refresh);

    public void Watch(bool on)
    {
        if (on) AccountChanged += OnAccount;
        else AccountChanged -= OnAccount;
    }

    /// <summary>Signs in with Patreon; the page shows the wait and then the outcome.</summary>
    public static async void SignIn()
    {
        if (Account is not { } account || signingIn is not null) return;
        using var cts = signingIn = new CancellationTokenSource();
        AccountChanged?.Invoke();
        try { await account.SignInAsync(cts.Token); }
        catch (OperationCanceledException) { }
        finally { signingIn = null; }
        AccountChanged?.Invoke();
    }

    public static void CancelSignIn() => signingIn?.Cancel();

    public static async void RefreshStatus()
    {
        if (Account is not { } account) return;
        await account.RefreshAsync();
        AccountChanged?.Invoke();
    }

    /// <summary>Signing out here ends this run's sign-in; a fresh account holds none.</summary>
    public static void SignOut()
    {
        Host.Account = new Account();
        AccountChanged?.Invoke();
    }

    public static void BackToStable()
    {
        S = S with { UpdateChannel = "stable" };
        AccountChanged?.Invoke();
    }

    public static void AnswerSharing(bool share)
    {
        S = S with { ShareRecordings = share, SharePromptDismissed = true };
        AccountChanged?.Invoke();
    }
}
