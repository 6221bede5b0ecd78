using System.Security.Cryptography;
using Microsoft.Win32;

namespace BelraRex.Core;

/// <summary>
/// Ein installiertes Spiel.
/// </summary>
public sealed record Game(
    string Id,
    string Name,
    Store Store,
    string InstallDir,
    string ExePath,
    string? Version = null
);
