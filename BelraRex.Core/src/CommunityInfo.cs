namespace BelraRex.Core
{
    /// <summary>
    /// The community artifact this scan's result was made from: how many PSOs it holds,
    /// when it was downloaded and whether it goes with a local recording.
    /// <c>OtherVersion</c> marks PSOs that were not recorded on this machine.
    /// </summary>
    public sealed record CommunityInfo(
        int Psos,
        DateTimeOffset DownloadedAt,
        bool WithLocalRecording,
        bool OtherVersion = false);

    /// <summary>A known stutter report from an outside source.</summary>
    public sealed record KnownStutter(StutterSeverity Severity, string Reason, string Source, string Date);
}
