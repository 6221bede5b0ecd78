using System;
using System.Threading.Tasks;
using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

public static class Host {
    public static IBelraRex Core { get; set; } = null;

    /// <summary>The app's process-wide runtime state.</summary>
    public static AppStore Store { get; set; } = null;

    public static IUiThread Ui { get; set; } = null;

    /// <summary>Game icons as the host's images — the host supplies its own.</summary>
    public static IGameIcons Icons { get; set; } = new NoIcons();

    public static AppPlatform Platform { get; set; } = AppPlatform.Windows;

    public static IProgress<string> Log { get; set; }

    public static TrayState Tray { get; set; } = new();

    /// <summary>Applies the chosen theme process-wide without touching the
    /// saved preference — hosts own the UI resources.</summary>
    public static Action<AppTheme?> ApplyTheme { get; set; } = _ => { };

    /// <summary>Refreshes the main window's "Start with Windows" menu item
    /// after the login item setting changed from the tray menu.</summary>
    public static Func<Task> StartWithWindowsChanged { get; set; } = () => Task.CompletedTask;

    /// <summary>Whether the login item exists — null where this host cannot
    /// tell.</summary>
    public static Func<bool?> StartsAtSignIn { get; set; } = () => null;

    /// <summary>Tells the tray that unseen shaders arrived.</summary>
    public static Action NewShadersChanged { get; set; } = () => { };

    public static Account Account { get; set; }

    public static IDesignData Design { get; set; }

    private sealed class NoIcons : IGameIcons {
        /// <summary>
        /// Every game gets no icon until a host sets its own IGameIcons.
        /// </summary>
        public object Get(string exePath) {
            return null;
        }
#pragma warning disable CS0067
        /// <summary>
        /// Never raised, as icons here never change.
        /// </summary>
        public event Action Changed;
#pragma warning restore CS0067
    }
}

/// <summary>Whether the tray icon is shown, raising <see cref="Changed"/>
/// when that flips.</summary>
public sealed class TrayState {
    private bool shown = true;

    public bool Shown {
        get => shown;
        set {
            // Setting the same value again raises nothing, so a handler may set Shown without
            // looping.
            if (value == shown) {
                return;
            }

            shown = value;
            Changed?.Invoke();
        }
    }

    public event Action Changed;
}

public sealed record TagChip(string Text, string Tip, double Width = 90);
