/*
 * Declares separate enums for tray actions and for close actions.
 */
namespace BelraRex.Core.App;

public enum TrayAction { None, Open, Menu }

public enum CloseAction { Quit, Hide, Close }
