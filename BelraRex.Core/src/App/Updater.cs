using Velopack;

namespace BelraRex.Core.App;

/// <summary>This copy's updates, through Velopack.</summary>
public static class Updater
{
    /// <summary>Whether this copy was installed by Velopack, and so updates itself.</summary>
    public static bool Installed => new UpdateManager((UpdateOptions?)null).IsInstalled;
}
