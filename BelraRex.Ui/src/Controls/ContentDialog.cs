using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Controls;

// Modal replacement for MessageBox: a themed card shown centred on a DialogLayer.
public sealed partial class ContentDialog : Border {
	public ContentDialog() {
		CornerRadius = new CornerRadius (8);
		BorderThickness = new Thickness (1);
		MinWidth = 320;
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
		ClipToBounds = true;
		BoxShadow = BoxShadows.Parse ("0 8 32 0 #47000000");
		// Themed surface and stroke.
		Res (BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
		Res (BorderBrushProperty, "SurfaceStrokeColorDefaultBrush");
	}

	// Setters rebuild the card so an open dialog shows the change.
	public string? Title { get => title; set { title = value; Build (); } }
	public object? Content { get => content; set { content = value; Build (); } }
	public string? PrimaryButtonText { get => primaryText; set { primaryText = value; Build (); } }
	public string? SecondaryButtonText { get => secondaryText; set { secondaryText = value; Build (); } }
	public string? CloseButtonText { get => closeText; set { closeText = value; Build (); } }
	public ContentDialogButton DefaultButton { get => defaultButton; set { defaultButton = value; Build (); } }
	// A true result closes the dialog; false keeps it open for a retry.
	public Func<Task<bool>>? PrimaryButtonClick { get; set; }
	public bool ShowsX { get; set; }
	// Buttons stack in rows rather than sharing one row, for labels too long to fit.
	public bool StackedButtons { get; set; }
	public bool IsPrimaryButtonEnabled {
		get => primaryEnabled;
		set {
			primaryEnabled = value;
			if (primary != null) primary.IsEnabled = value;
		}
	}
	// Cap for the content column's scroller.
	public double ContentMaxHeight { get; set; } = 560;

	/// <summary>
	/// Defaults to enabled. It is held here so the state survives rebuilds and also applies before
	/// a button exists.
	/// </summary>
	bool primaryEnabled = true;

	void Res (AvaloniaProperty p, string key, StyledElement? on = null)
		=> (on ?? this).Bind (p, (on ?? this).GetResourceObservable (key));

	// Null host means the shared layer on the main window.
	public Task<ContentDialogResult> ShowAsync (DialogLayer? on = null) => (on ?? App.Main.Dialogs).ShowAsync (this);
	public void Hide () => Close (ContentDialogResult.None);

	// Re-composes the card from the current properties while it is open.
	void Build () {
		// No rebuild happens until the dialog has been opened, since done is only set then.
		// Property setters before showing just store their values.
		if (done == null) return;
		primary = null;
		preferred = null;
		body = null;
		// The old children are cleared first. Otherwise a caller's Content control would stay
		// parented to the previous column, and adding it to the new one would fail.
		column?.Children.Clear ();
		column = new StackPanel ();
		if (Title != null) {
			var heading = new TextBlock { Text = Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness (0, 0, 0, 12) };
			Res (TextBlock.FontSizeProperty, "TextSize.20", heading);
			column.Children.Add (heading);
		}
		if (Content is Control c) column.Children.Add (body = c);
		else if (Content != null) column.Children.Add (new TextBlock { Text = Content.ToString (), TextWrapping = TextWrapping.Wrap });
		var pad = new Border { Padding = new Thickness (24) };
		Res (BackgroundProperty, "LayerFillColorAltBrush", pad);
		scroller = new ScrollViewer { Content = column, MaxHeight = ContentMaxHeight };
		pad.Child = scroller;
		var buttons = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
		// A lone button takes an extra star column ahead of it, so it fills only the right half of
		// the foot.
		if (new[] { PrimaryButtonText, SecondaryButtonText, CloseButtonText }.Count (b => !string.IsNullOrEmpty (b)) == 1)
			buttons.ColumnDefinitions.Add (new ColumnDefinition (GridLength.Star));
		Button (PrimaryButtonText, ContentDialogButton.Primary, ContentDialogResult.Primary);
		Button (SecondaryButtonText, ContentDialogButton.Secondary, ContentDialogResult.Secondary);
		Button (CloseButtonText, ContentDialogButton.Close, ContentDialogResult.None);
		var foot = new Border { Padding = new Thickness (24), BorderThickness = new Thickness (0, 1, 0, 0), Child = buttons };
		Res (BorderBrushProperty, "CardStrokeColorDefaultBrush", foot);
		var grid = new Grid { RowDefinitions = new RowDefinitions ("*,Auto") };
		grid.Children.Add (pad);
		grid.Children.Add (foot);
		Grid.SetRow (foot, 1);
		if (ShowsX) {
			var x = new Button { Classes = { "Subtle" }, Width = 38, Height = 38, Padding = new Thickness (0), Margin = new Thickness (0, 5, 5, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Content = new TextBlock { Classes = { "Icon" }, Text = Glyphs.Dismiss } };
			AutomationProperties.SetName (x, "Close");
			x.Click += (_, _) => Close (ContentDialogResult.None);
			grid.Children.Add (x);
		}
		Child = grid;

		void Button (string? text, ContentDialogButton kind, ContentDialogResult result) {
			if (string.IsNullOrEmpty (text)) return;
			var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
			if (kind == DefaultButton) {
				preferred = b;
				b.Classes.Add ("accent");
			}
			b.Click += async (_, _) => {
				// Only the primary button waits on the callback. A false result keeps the dialog
				// open and leaves the result unset.
				if (result == ContentDialogResult.Primary && PrimaryButtonClick != null && !await PrimaryButtonClick ())
					return;
				Close (result);
			};
			if (kind == ContentDialogButton.Primary) {
				primary = b;
				// Applies an enable state that was set before this rebuild, because the button is
				// created fresh each time.
				b.IsEnabled = primaryEnabled;
			}
			if (StackedButtons) {
				Grid.SetRow (b, buttons.RowDefinitions.Count);
				buttons.RowDefinitions.Add (new RowDefinition (GridLength.Auto));
			} else {
				Grid.SetColumn (b, buttons.ColumnDefinitions.Count);
				buttons.ColumnDefinitions.Add (new ColumnDefinition (GridLength.Star));
			}
			buttons.Children.Add (b);
		}
	}

	string? title, primaryText, secondaryText, closeText;
	object? content;
	ContentDialogButton defaultButton;

	// Focus order: body, default button, dialog.
	Control? body;
	StackPanel? column;
	ScrollViewer? scroller;
	TaskCompletionSource<ContentDialogResult>? done;
	DialogLayer? layer;

	// Focus lands on the first focusable body element, else the default button, else the dialog.
	internal void FocusFirst () {
		(body?.GetSelfAndVisualDescendants ().OfType<InputElement> ()
			.FirstOrDefault (e => e.Focusable && e.IsEffectivelyEnabled && e.IsEffectivelyVisible)
			?? preferred as InputElement ?? this).Focus ();
		// Overflowing content opens at the top, not where focus landed.
		Dispatcher.UIThread.Post (() => scroller?.ScrollToHome (), DispatcherPriority.Loaded);
	}

	// Escape closes; Enter clicks the primary button when it is the default and enabled.
	void OnKey (object? _, KeyEventArgs e) {
		if (e.Key == Key.Escape) {
			Close (ContentDialogResult.None);
			e.Handled = true;
		} else if (e.Key == Key.Enter && DefaultButton == ContentDialogButton.Primary && primaryEnabled && primary != null) {
			primary.RaiseEvent (new RoutedEventArgs (Button.ClickEvent));
			e.Handled = true;
		}
	}
}

// The themed smoke that dims the window while a dialog is up. Dialogs don't stack: ShowAsync
// drops a second one while the first is open.
public sealed class DialogLayer : Panel {
	public DialogLayer () {
		IsVisible = false;
		Children.Add (Smoke);
	}

	// Shows the dialog, or reports it and answers None at once if another is open.
	internal Task<ContentDialogResult> ShowAsync (ContentDialog d) => TryShow (d) ?? Dropped (d);

	// Logs a dialog that could not be shown and answers None.
	internal static Task<ContentDialogResult> Dropped (ContentDialog d) {
		Host.Log?.Report ("dialog \"" + d.Title + "\" not shown: another dialog is open");
		return Task.FromResult (ContentDialogResult.None);
	}

	// Waits until no dialog is open, then shows this one.
	internal Task<ContentDialogResult> ShowWhenFreeAsync (ContentDialog d) => wait.ShowAsync (() => TryShow (d), d.Title ?? "");

	// The raw show: null if one is open. Focus is scheduled once the dialog has loaded.
	internal Task<ContentDialogResult>? TryShow (ContentDialog d) {
		// One dialog at a time. A caller that gets null must either drop the dialog or wait.
		if (open != null) return null;
		open = d;
		// Open is called before the dialog is added, so the card is already built by the time it
		// enters the tree.
		var a = d.Open (this);
		Children.Add (d);
		IsVisible = true;
		d.Focusable = true;
		// Deferred so that focus targets exist and are visible before FocusFirst searches them.
		Dispatcher.UIThread.Post (d.FocusFirst, DispatcherPriority.Loaded);
		return a;
	}

	// Closes the open dialog, if any.
	public void HideOpen () => open?.Hide ();

	internal void Close (ContentDialog d) {
		Children.Remove (d);
		// The smoke is always child 0, so the layer stays visible only while something besides the
		// smoke remains.
		IsVisible = Children.Count > 1;
		// A dialog that is not the current one is removed without releasing the slot, so the queue
		// only moves on when the open one closes.
		if (open != d) return;
		open = null;
		wait.Closed ();
	}

	/// <summary>
	/// Queued shows are posted to the UI thread rather than run inside Close.
	/// </summary>
	readonly DialogWait wait = new (a => Dispatcher.UIThread.Post (a));
	ContentDialog? open;
	// Dims the window behind the dialog and blocks its input.
	public Border Smoke { get; } = new Border { Background = new SolidColorBrush (Color.FromArgb (0x4D, 0, 0, 0)) };
}

// A row-major wrap: with MinItemWidth set, every visible child gets one column width and the
// column count is chosen so every row is full.
public sealed class FlowPanel : Panel {
	public static readonly StyledProperty<double> SpacingProperty = AvaloniaProperty.Register<FlowPanel, double> (nameof (Spacing), 8);
	public static readonly StyledProperty<double> MinItemWidthProperty = AvaloniaProperty.Register<FlowPanel, double> (nameof (MinItemWidth));
	// Without MinItemWidth, Left aligns each line naturally; Center/Right pack it and hang the
	// leftover inset there, keeping Spacing between cards.
	public static readonly StyledProperty<HorizontalAlignment> LineAlignmentProperty = AvaloniaProperty.Register<FlowPanel, HorizontalAlignment> (nameof (LineAlignment));

	public double Spacing { get => GetValue (SpacingProperty); set => SetValue (SpacingProperty, value); }
	public double MinItemWidth { get => GetValue (MinItemWidthProperty); set => SetValue (MinItemWidthProperty, value); }
	public HorizontalAlignment LineAlignment { get => GetValue (LineAlignmentProperty); set => SetValue (LineAlignmentProperty, value); }

	static FlowPanel () => AffectsMeasure<FlowPanel> (SpacingProperty, MinItemWidthProperty, LineAlignmentProperty);

	protected override Size MeasureOverride (Size available) => Layout (available.Width, false);
	protected override Size ArrangeOverride (Size final) {
		Layout (final.Width, true);
		return final;
	}

	// Measures the wrap, or arranges it when arrange is set; returns the size it needs.
	Size Layout (double width, bool arrange) {
		var kids = Children.Where (c => c.IsVisible).ToList ();
		// With MinItemWidth, one width for every card, Spacing between them.
		double min = 0;
		// An unbounded width cannot be shared out, so under infinite measure the cards fall back
		// to their natural widths.
		if (MinItemWidth > 0 && kids.Count > 0 && !double.IsInfinity (width)) {
			// Each column takes MinItemWidth plus one gap, and the last column has no trailing
			// gap. So width + Spacing is divided by MinItemWidth + Spacing. Width 700, min 200,
			// spacing 8: 708/208 = 3 columns. The clamp keeps at least 1 column and never more
			// columns than there are cards.
			int cols = Math.Clamp ((int) ((width + Spacing) / (MinItemWidth + Spacing)), 1, kids.Count);
			// Reflow to a column count that fills every row exactly.
			while (kids.Count % cols != 0) cols--;
			// Shares out what is left after the gaps. With 3 columns in 700 and spacing 8, each
			// card gets (700 - 16) / 3 = 228.
			min = (width - (cols - 1) * Spacing) / cols;
		}
		// Measure only on the measure pass; arrange reuses the sizes.
		if (!arrange)
			foreach (var k in kids) k.Measure (new Size (min > 0 ? min : width, double.PositiveInfinity));
		// A child wider than the row gets a line of its own.
		var lines = new List<List<Control>> ();
		double lineW = 0;
		foreach (var k in kids) {
			double w = min > 0 ? min : k.DesiredSize.Width;
			// The half-pixel tolerance keeps rounding from wrapping a card that fits exactly. The
			// lineW > 0 test means the first card on a line is always placed, even when it is
			// wider than the row.
			if (lines.Count == 0 || (lineW > 0 && lineW + w > width + 0.5)) {
				lines.Add (new List<Control> ());
				lineW = 0;
			}
			lines[^1].Add (k);
			lineW += w + Spacing;
		}
		double y = 0, measured = 0;
		foreach (var line in lines) {
			double rowH = line.Max (c => c.DesiredSize.Height), x = 0;
			// Only lines of natural width can be shifted. Equal-width rows already fill the width
			// exactly.
			if (arrange && min == 0 && LineAlignment is HorizontalAlignment.Center or HorizontalAlignment.Right) {
				double leftover = Math.Max (0, width - (line.Sum (c => c.DesiredSize.Width) + (line.Count - 1) * Spacing));
				x = LineAlignment == HorizontalAlignment.Right ? leftover : leftover / 2;
			}
			foreach (var c in line) {
				double w = min > 0 ? min : c.DesiredSize.Width;
				// With a shared width, every card in a row is stretched to the row's height.
				// Otherwise each card keeps its own desired height.
				if (arrange) c.Arrange (new Rect (x, y, w, min > 0 ? rowH : c.DesiredSize.Height));
				x += w + Spacing;
			}
			// x carries one trailing Spacing after the last card, so that gap is taken off.
			measured = Math.Max (measured, x - Spacing);
			y += rowH + Spacing;
		}
		// The trailing row gap is removed. No visible children gives a height of 0.
		return new Size (min > 0 ? width : measured, lines.Count > 0 ? y - Spacing : 0);
	}
}
