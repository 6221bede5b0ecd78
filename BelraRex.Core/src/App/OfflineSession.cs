using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>One game we switched offline.</summary>
public sealed record OfflineSession(string GameId, string Exe, string InstallDir,
    int Pid = 0, long Started = 0, bool Resumed = false, string[]? Created = null, bool Risk = false);
