/*
 * An immutable snapshot of one game's state, built as a positional record with two computed
 * properties. The first fourteen parameters, from Game through LastSession, have no defaults, so
 * every caller must pass them in order, with null where a fact is unknown. The remaining
 * parameters have defaults, so callers can name only the ones they set. Updated states are made
 * with `with` expressions, which copy every member and replace the ones listed.
 */
using BelraRex.Core.App;

namespace BelraRex.Core;

/// <summary>
/// Record equality compares each member by value, but the list members compare by reference, so two
/// states holding equal but separate lists are not equal. Of the defaulted bool members,
/// SharedHashes is the only one that starts true. RecorderOverride starts at
/// RecorderOverride.Default, and RecordingBytes, RecordedSinceWarm and CommunityDbPsos start at
/// zero rather than null.
/// </summary>
public sealed record GameState(
    Game Game,
    EngineInfo? Engine,
    AntiCheat AntiCheat,
    GameStatus Status,
    string? StatusReason,
    int? ShaderCount,
    PlanStats? Plan,
    long? EstimatedCacheBytes,
    TimeSpan? EstimatedWarmTime,

    string? WarmedDriverVersion,
    DateTimeOffset? WarmedAt,
    TimeSpan? LastWarmTime,
    bool RecorderInstalled,
    SessionStats? LastSession,

    long? CacheOnDisk = null,
    string? LaunchedExeName = null,
    IReadOnlyList<MiddlewareTag>? Middleware = null,
    long? LastWarmFailed = null,
    long? LastWarmSkipped = null,

    KnownStutter? KnownStutter = null,
    CommunityInfo? Community = null,
    DateTimeOffset? RecordingSharedAt = null,
    bool? InCommunityDb = null,
    long? NewPipelines = null,

    bool Playing = false,
    RecorderOverride RecorderOverride = RecorderOverride.Default,
    bool RecorderEffective = false,
    bool RecorderForeign = false,
    bool RecorderUnarmed = false,

    string? RecorderSkip = null,
    string? RecorderNote = null,
    string? RecorderFailure = null,
    string? RecorderRefused = null,
    string? RecorderMod = null,

    string? AgsMod = null,
    bool RecordAlongsideMod = false,
    long? LastWarmNeedsRecording = null,
    long? LastWarmCrashed = null,
    long? LastWarmCrashedBefore = null,

    long? LastWarmDriverSkipped = null,
    long? LastWarmKnown = null,
    CarefulCompile? Careful = null,
    long RecordingBytes = 0,
    long? RecordedPipelines = null,

    bool RecordingPaused = false,
    long RecordedSinceWarm = 0,
    int CommunityDbPsos = 0,
    double? PsoPerSecond = null,
    FrameReport? LastFrames = null,

    bool ReShade = false,
    bool Luma = false,
    string? ShaderMod = null,
    bool ShaderModBlocks = false,
    bool ShaderModLayer = false,

    bool StartFirst = false,
    bool ShaderModAsD3D12 = false,
    bool RootUnconfirmed = false,
    bool StreamlineFirst = false,
    string? Preload = null,

    string? PreloadHeld = null,
    bool PreloadHeldByOptions = false,
    bool AgsHost = false,
    bool Vac = false,
    bool AntiCheatUnfinished = false,

    bool WeGame = false,
    bool Records11 = false,
    bool RtUnseen = false,
    bool RtToPlan = false,
    bool RtSkipped = false,

    bool? RayTracingOverride = null,
    bool? TraversalOverride = null,
    bool LeftOutOfAddAll = false,
    bool SharedHashes = true,
    bool? SharedChoice = null,

    int? CacheCapGB = null,
    int? PlanCacheCapGB = null,
    bool RecordedEnough = false,
    bool OfflineEligible = false,
    bool OfflineRecord = false,

    bool OfflineRunning = false,
    bool AlwaysRecord = false,
    CommunityInfo? Official = null,
    string? NoStutter = null,
    bool CompileUnreached = false,

    bool NotPlanned = false,
    bool NewOnly = false,
    NewShadersMode? NewShadersOverride = null,
    DxApi? ApiOverride = null,
    string? ApiDetected = null,

    string? MaximumSuggestion = null,
    bool? MaximumForGame = null,
    long? MaximumAddsBytes = null,
    DateTimeOffset? PlayedAt = null,
    SimilarSystems? Similar = null,

    bool CompileFailed = false,
    string? CompileFailedWhy = null,
    bool RiskEligible = false,
    bool RiskNoLaunch = false,
    bool RiskTrusted = false,

    string? SessionNote = null,
    BeforeAfterInfo? BeforeAfter = null,
    KeptCache? Kept = null,
    long? LastWarmUnbuilt = null,
    long? LastWarmInvalid = null,

    long? LastWarmUnsupported = null,
    long? LastWarmTried = null,
    long? WarmedRoomLeft = null,
    int? LastWarmFailedBy = null,
    bool Dxvk = false,

    bool DxvkCompiled = false,
    bool MfgUnlocker = false,
    bool SmartAppControl = false,
    bool StarfieldLuma = false,
    string? RuntimeWarning = null,

    long? CacheInUse = null,
    long? WindowsCache = null,
    long? DeliveredShaders = null,
    bool? DeliveryFits = null,
    bool D3DSCacheCleanup = false,

    IReadOnlyList<ApiCompile>? KeptApis = null,
    bool ExeChosen = false)
{
    // This property sits outside the positional list, so it is not a constructor argument and is
    // not returned by deconstruction. It can be set only through an object initializer or a `with`
    // expression, and it is false otherwise. It still counts in record equality.
    public bool LaunchChecks { get; init; }

    // The result is null only when both sizes are null; otherwise a missing side counts as zero.
    // For example, CacheOnDisk 300 with WindowsCache null gives 300, and 300 with 200 gives 500.
    public long? DiskBytes => CacheOnDisk is null && WindowsCache is null ? null : (CacheOnDisk ?? 0) + (WindowsCache ?? 0);

    // The result is true when AntiCheat holds anything other than its type's default value, or
    // when Vac is set. Vac alone is enough even when AntiCheat is at its default.
    public bool AnyAntiCheat => AntiCheat != default || Vac;
}
