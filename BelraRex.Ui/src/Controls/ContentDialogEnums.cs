namespace BelraRex.Ui.Controls
{
    /// <summary>
    /// Specifies the button that has focus by default. Mirrors the WinUI ContentDialogButton
    /// enum.
    /// </summary>
    public enum ContentDialogButton
    {
        /// <summary>
        /// None means no button takes default focus; numeric values follow the WinUI enum order.
        /// </summary>
        None = 0,
        Primary = 1,
        Secondary = 2,
        Close = 3
    }

    /// <summary>The button a dialog was dismissed with. Mirrors WinUI's ContentDialogResult.</summary>
    public enum ContentDialogResult
    {
        /// <summary>
        /// No Close member: dismissing through the close button reports None.
        /// </summary>
        None = 0,
        Primary = 1,
        Secondary = 2
    }
}
