using System.Threading.Tasks;
using Avalonia.Controls;

namespace BelraRex.Ui.Controls;

// Opening and closing: the layer shows the card, the answer goes to whoever awaits it.
public sealed partial class ContentDialog {
	// The primary button and the default one, as the last Build made them.
	Button? primary, preferred;

	// Called by the layer before the card enters it; the task ends when the dialog closes.
	internal Task<ContentDialogResult> Open (DialogLayer on) {
		layer = on;
		done = new TaskCompletionSource<ContentDialogResult> ();
		Build ();
		KeyDown += OnKey;
		return done.Task;
	}

	// Takes the card off its layer and answers. A dialog never opened has nothing to close.
	void Close (ContentDialogResult result) {
		if (done == null) return;
		KeyDown -= OnKey;
		layer?.Close (this);
		done.TrySetResult (result);
	}
}
