using System;
using System.IO;

namespace BelraRex.Ui.Models;

/// What the error page shows when the app couldn't start. `LogPath` is null when there is no log file to
/// point at.
public sealed record StartFailure(string Text, string? LogPath)
{
    public const string Title = "BelraRex";

    public static StartFailure Of(Exception e, string dataDir, bool logged)
    {
        // Built whether or not logging worked; shown only when `logged` is true.
        var log = Path.Combine(dataDir, "crash.log");

        // Logging the failure can fail too: then there is no log to point at, and saying
        // otherwise sends the user somewhere without a file.
        return logged
            ? new StartFailure($"BelraRex couldn't start. Details are in {log}", log)
            : new StartFailure($"BelraRex couldn't start. {e.Message}", null);
    }
}
