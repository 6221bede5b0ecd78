using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;

namespace BelraRex.Ui.Controls;

// A TextBlock whose runs of class "Link" can be clicked: the click names the run, the owner opens it.
public sealed class LinkText : TextBlock {
	public event EventHandler<Run>? LinkClick;

	protected override Type StyleKeyOverride => typeof (TextBlock);

	protected override void OnPointerReleased (PointerReleasedEventArgs e) {
		base.OnPointerReleased (e);
		if (e.InitialPressMouseButton != MouseButton.Left || Inlines is null) return;
		// The character under the pointer, then the run that holds it.
		var at = TextLayout.HitTestPoint (e.GetPosition (this) - new Avalonia.Point (Padding.Left, Padding.Top));
		if (!at.IsInside) return;
		var start = 0;
		foreach (var inline in Inlines) {
			var length = (inline as Run)?.Text?.Length ?? 0;
			if (at.TextPosition >= start && at.TextPosition < start + length) {
				if (inline is Run run && run.Classes.Contains ("Link")) {
					LinkClick?.Invoke (this, run);
					e.Handled = true;
				}
				return;
			}
			start += length;
		}
	}
}
