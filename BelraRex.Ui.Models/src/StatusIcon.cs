namespace BelraRex.Ui.Models;

/// <summary>The icon of a game's or a recorder's status; the converter shows Blocked for any it doesn't name.</summary>
public enum StatusIcon { Installed, Partial, Off, Toggle, Blocked }
