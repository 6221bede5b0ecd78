/*
 * Shows a one-line message in a tinted, rounded bar laid out as a four-column grid: severity icon,
 * wrapping message, optional action control and close button. The styled properties are the only
 * inputs; any change to one of them re-runs Show, which copies the values into the child controls
 * and picks the glyph and theme brushes for the severity. Clicking close only raises
 * CloseButtonClick and leaves the bar on screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Controls;

// A one-line message in a tinted bar, with an optional action and close button. Mirrors WinUI's InfoBar.
public sealed class InfoBar : Border {
	public static readonly StyledProperty<string?> MessageProperty = AvaloniaProperty.Register<InfoBar, string?> (nameof (Message));
	public static readonly StyledProperty<InfoBarSeverity> SeverityProperty = AvaloniaProperty.Register<InfoBar, InfoBarSeverity> (nameof (Severity));
	/// <summary>
	/// Defaults to true, so a bar shows its close button unless told otherwise.
	/// </summary>
	public static readonly StyledProperty<bool> IsClosableProperty = AvaloniaProperty.Register<InfoBar, bool> (nameof (IsClosable), true);
	public static readonly StyledProperty<Control?> ActionButtonProperty = AvaloniaProperty.Register<InfoBar, Control?> (nameof (ActionButton));

	public string? Message { get => GetValue (MessageProperty); set => SetValue (MessageProperty, value); }
	public InfoBarSeverity Severity { get => GetValue (SeverityProperty); set => SetValue (SeverityProperty, value); }
	public bool IsClosable { get => GetValue (IsClosableProperty); set => SetValue (IsClosableProperty, value); }
	public Control? ActionButton { get => GetValue (ActionButtonProperty); set => SetValue (ActionButtonProperty, value); }

	// Raised when the close button is clicked; the owner decides what closing means.
	public event EventHandler<RoutedEventArgs>? CloseButtonClick;

	readonly TextBlock icon = new () { Classes = { "Icon" }, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
	readonly TextBlock message = new () { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
	readonly ContentControl action = new () { VerticalAlignment = VerticalAlignment.Center };
	readonly Button close = new () { Classes = { "Subtle" }, Content = new TextBlock { Classes = { "Icon" }, Text = Glyphs.Dismiss }, VerticalAlignment = VerticalAlignment.Center };

	public InfoBar () {
		CornerRadius = new CornerRadius (4);
		BorderThickness = new Thickness (1);
		Padding = new Thickness (12, 8);
		// Forwards the button's routed args unchanged, with the bar, not the button, as sender.
		close.Click += (_, e) => CloseButtonClick?.Invoke (this, e);
		Grid.SetColumn (message, 1);
		Grid.SetColumn (action, 2);
		Grid.SetColumn (close, 3);
		// The icon keeps the default column 0; the message's star column takes the leftover width,
		// so the action and close stay pinned at the right.
		Child = new Grid { ColumnDefinitions = new ColumnDefinitions ("Auto,*,Auto,Auto"), ColumnSpacing = 12, Children = { icon, message, action, close } };
		// A resource observable keeps the stroke in step when the theme's brushes change.
		this.Bind (BorderBrushProperty, this.GetResourceObservable ("CardStrokeColorDefaultBrush"));
		// Runs once with the defaults so a fresh bar already has the informational look and a
		// visible close button.
		Show ();
	}

	protected override void OnPropertyChanged (AvaloniaPropertyChangedEventArgs change) {
		base.OnPropertyChanged (change);
		// Only these four properties re-run Show; other property changes leave the children as
		// they are.
		if (change.Property == MessageProperty || change.Property == SeverityProperty || change.Property == IsClosableProperty || change.Property == ActionButtonProperty)
			Show ();
	}

	void Show () {
		message.Text = Message;
		close.IsVisible = IsClosable;
		action.Content = ActionButton;
		(icon.Text, string tint, string glyph) = Severity switch {
			InfoBarSeverity.Success => (Glyphs.Checkmark, "InfoBarSuccessBrush", "SystemFillColorSuccessBrush"),
			InfoBarSeverity.Warning => (Glyphs.Warning, "InfoBarWarningBrush", "SystemFillColorCautionBrush"),
			InfoBarSeverity.Error => (Glyphs.Dismiss, "InfoBarErrorBrush", "SystemFillColorCriticalBrush"),
			_ => (Glyphs.Info, "InfoBarInformationalBrush", "AccentFillColorDefaultBrush"),
		};
		this.Bind (BackgroundProperty, this.GetResourceObservable (tint));
		icon.Bind (TextBlock.ForegroundProperty, icon.GetResourceObservable (glyph));
	}
}
