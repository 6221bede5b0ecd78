/*
 * Declares update feed platforms, install kinds, and the steps of an update at start.
 */
namespace BelraRex.Core.App;

public enum FeedOs { Windows, Linux }

public enum InstallKind { NotInstalled, Velopack, AppImage, Flatpak, Package }

public enum StartStep { Apply, Installed, Failed, Older }

