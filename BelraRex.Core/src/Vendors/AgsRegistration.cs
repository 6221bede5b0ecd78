/*
 * Positional record holding app and engine names, a flag and two version numbers, with value
 * equality.
 */
namespace BelraRex.Core.Vendors;

public sealed record AgsRegistration(
    string App,
    string Engine,
    bool ExeUnread = false,
    uint AppVersion = 0xFFFF_AD00u,
    uint EngineVersion = 0xFFFF_AD00u);
