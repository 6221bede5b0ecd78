namespace BelraRex.Core.App;

/// <summary>
/// The device kind this build reports.
/// </summary>
public static class ThisDevice {
    /// <summary>
    /// A fixed value: this build only ever reports this kind.
    /// </summary>
    public static string Kind => "Windows PC";
}
