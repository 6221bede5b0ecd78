namespace BelraRex.Ui.Models;

/// <summary>How an info bar's message reads. Mirrors WinUI's InfoBarSeverity.</summary>
public enum InfoBarSeverity { Informational, Success, Warning, Error }
