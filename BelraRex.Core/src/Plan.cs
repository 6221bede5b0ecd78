namespace BelraRex.Core;

/// <summary>
/// A built plan: the JSON header of its plan file, which FilePath names.
/// </summary>
public sealed record Plan(
    string GameId,
    string IndexHash,
    string Platform,
    string Profile,
    PlanStats Stats,
    string FilePath);

/// <summary>
/// What a plan holds and what was left out of it. Recorded, Generated and MiddlewareItems are
/// pipelines; D3D11Shaders are shaders warmed without a pipeline. RsRule, BuiltOk and BuiltN tell
/// which rule rebuilt root signatures and how many of them built.
/// </summary>
public sealed record PlanStats(
    int Recorded,
    int Generated,
    int MiddlewareItems,
    int D3D11Shaders,
    bool Maximum,
    int Templates,
    int Draws11,
    int StateObjects,
    int Collections,
    int LeftOutNoShader,
    int LeftOutNoRootSignature,
    int LeftOutInvalid,
    int RayTracing,
    int LeftOutWithoutRt,
    int Candidates,
    int Skipped,
    int Duplicates,
    int RayTracingTotal,
    long? RayQuery,
    string? RsRule,
    long? BuiltOk,
    long? BuiltN,
    int Rebound,
    int LeftOutOnD3D11,
    long? OverLimit,
    int KeptHeaps = 0,
    int FromDownload = 0,
    int? FromCommunity = null);
