using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core;

/// <summary>Anti-Cheat-Check: (Ergebnis, Unfinished-Flag).</summary>
public readonly record struct AntiCheatCheck(AntiCheat Found, bool Unfinished);

/// <summary>
/// Eine erkannte Engine im installierten Spiel.
/// </summary>
public sealed record EngineInfo(
    string Family,
    string Version,
    string Fork,
    string GraphicsApi,
    bool Encrypted = false,
    string? Unsupported = null,
    bool NoRtPipelines = false,
    bool NoRayTracing = false,
    bool AftermathShaderDebug = false,
    bool VersionGuessed = false,
    bool ApiGuessed = false,
    string? Game = null,
    int? MaxAnisotropy = null,
    string? Note = null,
    bool OffersVulkan = false,
    bool AftermathOff = false,
    bool KeyMissing = false,
    bool KeyOptional = false,
    string? FeatureLevel = null,
    bool VulkanOnly = false,
    string? Id = null
);
