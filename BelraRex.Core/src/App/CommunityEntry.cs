namespace BelraRex.Core.App;

/// <summary>
/// One entry of the community pool: the pack built from what its key names, the SHA-256 of the pack,
/// its size in bytes, how many pipelines it holds, how many people uploaded to it, and whether it is
/// the full-extent kind.
/// </summary>
public sealed record CommunityEntry(string Key, string Sha256Hex, uint Size, int Psos, ushort Uploaders, bool Full);

/// <summary>An official pack for a base archive: its SHA-256, size, pipelines and who may see it.</summary>
public sealed record OfficialEntry(string Key, string Sha256Hex, uint Size, int Psos, OfficialVisibility Visibility);
