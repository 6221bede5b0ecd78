using System.Text.Json.Nodes;
using System.IO.Compression;
using static BelraRex.Core.Vendors.NvAftermath;

namespace BelraRex.Core.App;

// what we remember about a game between runs: the plan, what was last warmed and against which driver,
// where a pass left off, and the recorder we set up
public sealed class GameRecord
{
    /// <summary>
    /// The identity of the shader index the plan was built from. Compared with WarmedIndexHash to
    /// tell whether the warm is stale.
    /// </summary>
    public string? IndexContentHash { get; set; }

    public List<string>? IndexLegacyHashes { get; set; }

    public string? IndexGameVersion { get; set; }

    public string? IndexExeStamp { get; set; }

    public string? KeysIndexHash { get; set; }

    public int? ShaderCount { get; set; }

    public Plan? Plan { get; set; }

    public DateTimeOffset? PlanBuiltAt { get; set; }

    // Plan's wire format, so a resumed pass reads the one it wrote
    public int PlanVersion { get; set; }

    /// <summary>
    /// The plan format that was in force when the last warm ran. Paired with PlanVersion.
    /// </summary>
    public int WarmedPlanVersion { get; set; }

    public int PlanCheckFailed { get; set; } // whole-plan passes that ran out before the end, 0 when the last one finished

    public string? IndexFailedStamp { get; set; }

    /// <summary>
    /// The marker values are distinct on purpose: -1 means no reader checked the plan, and null
    /// means an older record that never wrote this field.
    /// </summary>
    public int? PlanReaderVersion { get; set; } // the reader that checked the plan's tail, -1 none, null on an old pointer

    public int? WarmedReaderVersion { get; set; }

    public string? PlanRules { get; set; }

    public string? WarmedPlanRules { get; set; }

    public string? IdleHeldBack { get; set; }

    public string? PlanItems { get; set; }

    public string? WarmedPlanItems { get; set; }

    public long? WarmedPlanCount { get; set; } // the key count of that plan, so a pass that was cut off says how far it got

    public string? PlanKeysFile { get; set; }

    public string? WarmKeysFile { get; set; }

    public PendingCount? Pending { get; set; }

    public bool PlanPerStage { get; set; } // the per-stage profile the keys were compiled for

    public bool? PlanMaximumCapped { get; set; }

    public long? PlanCacheBudget { get; set; } // the cache budget the plan was built for

    public long? PlanPsoBytes { get; set; }

    public bool PlanD3DSCacheCharged { get; set; } // whether an unclaimed d3dscache was charged to this game when the cap was fixed

    public bool WarmedPerStage { get; set; } // whether the keys that built the warmed cache were all warmed per stage

    public string? WarmedDelivery { get; set; }

    public string? PlanMiddleware { get; set; }

    public string? PlanCommunity { get; set; }

    public string? PlanOfficial { get; set; }

    public string? PlanSteam { get; set; }

    public string? PlanPsoCache { get; set; }

    public string? PlanMaps { get; set; }

    /// <summary>
    /// Defaults to true, so a record written before this field existed reads as ray tracing
    /// included.
    /// </summary>
    public bool PlanRayTracing { get; set; } = true;

    public bool WarmedRayTracing { get; set; } = true;

    public string? D3DSCacheFolder { get; set; } // the folder the memory below was written under, so switching the custom folder doesn't read someone else's driver cache as ours

    public string? D3DSCacheExe { get; set; }

    public bool WarmedD3DSCache { get; set; }

    /// <summary>
    /// Compared with the current directory sizes to tell whether the driver cache changed since the
    /// warm.
    /// </summary>
    public Dictionary<string, long>? WarmedD3DSCacheBytes { get; set; } // sizes of the d3dscache directories that got warmed

    public DateTimeOffset? WarmedD3DSCacheAt { get; set; }

    /// <summary>
    /// The two lists decide how cleanup treats an entry. Made entries are deleted, while linked
    /// ones are only unlinked, so the game's own copy stays intact.
    /// </summary>
    public string? D3DSCacheMade { get; set; } // copied in, so we only remove things we put there

    public string? D3DSCacheLinked { get; set; } // hard-linked from the game's copy, unlinked rather than deleted

    public Dictionary<string, string>? D3DSCacheRefused { get; set; } // named entries the link wouldn't reach and why

    public string? TrimmedLogged { get; set; }

    public DateTime? D3DSCacheSince { get; set; }

    public bool D3DSCacheStrandChecked { get; set; }

    public bool CompiledUntold { get; set; }

    public bool D3DSCacheDamaged { get; set; }

    public Dictionary<string, string>? D3DSCacheChecked { get; set; }

    public IdentityStamp? D3DSCacheStamp { get; set; }

    public DateTimeOffset? D3DSCacheStampAt { get; set; }

    public string? D3DSCacheStampFolder { get; set; } // the folder that stamp is for

    public Dictionary<string, D3DSCacheFill>? D3DSCacheFilled { get; set; }

    public bool D3DSCacheFilledSeeded { get; set; }

    public IdentityReport? D3DSCacheLaunch { get; set; }

    public DateTimeOffset? D3DSCacheLaunchAt { get; set; }

    public FoldKeys D3DSCacheFoldKeys { get; set; }

    public HitCheck? HitCheck { get; set; }

    public DateTimeOffset? HitCheckAt { get; set; }

    public PlayWindow? HitCheckRun { get; set; } // the window we armed for the last clean-exit check

    /// <summary>
    /// The Resume fields hold where an interrupted pass stood and its running counts. They only
    /// mean something together with the plan they were taken against.
    /// </summary>
    public long ResumeAt { get; set; }

    public long ResumeItems { get; set; }

    public double ResumeSeconds { get; set; }

    public long ResumeFailed { get; set; }

    public long ResumeDriverSkipped { get; set; }

    public long ResumeKnown { get; set; }

    public long ResumeInvalid { get; set; }

    public long ResumeUnsupported { get; set; }

    public string? ResumeGpu { get; set; }

    public string? ResumeLayer { get; set; }

    public string? ResumeWork { get; set; }

    public string? ResumeExe { get; set; }

    public string? ResumeAgs { get; set; }

    public string? ResumeDelivery { get; set; }

    public bool ResumeAftermath { get; set; }

    public bool ResumeLeftOut { get; set; }

    public bool ResumeUnnamed { get; set; }

    public Dictionary<string, string>? ResumeFileIds { get; set; }

    public long ResumeSkipEnd { get; set; }

    public long ResumeSkipWidth { get; set; }

    public long? UncleanAt { get; set; }

    public string? WarmedDriverVersion { get; set; }

    public string? WarmedDriverId { get; set; }

    public DateTimeOffset? WarmedAt { get; set; }

    public TimeSpan? LastWarmTime { get; set; }

    public long? LastCacheGrowthBytes { get; set; }

    public long? OldPlansKept { get; set; }

    public List<string>? OldPlansFoldersKept { get; set; }

    public long? LastWarmFailed { get; set; }

    public long? LastWarmSkipped { get; set; }

    public long? LastWarmNeedsRecording { get; set; }

    public long? LastWarmCrashed { get; set; }

    public long? LastWarmCrashedBefore { get; set; }

    public long? LastWarmDriverSkipped { get; set; }

    public long? LastWarmKnown { get; set; }

    public long? LastWarmUnbuilt { get; set; }

    public long? LastWarmInvalid { get; set; }

    public long? LastWarmUnsupported { get; set; }

    public long? LastWarmTried { get; set; }

    public int? LastWarmFailedBy { get; set; }

    public long? WarmedRoomLeft { get; set; }

    public string? CrashKeysDriver { get; set; }

    public string? KnownKeysDriver { get; set; }

    public string? WarmedIndexHash { get; set; }

    public string? WarmedExeStamp { get; set; }

    public string? WarmedGameVersion { get; set; }

    public string? WarmedLayer { get; set; }

    public string? WarmedIndexStamp { get; set; }

    public double? BytesPerPso { get; set; }

    public double? PsoPerSecond { get; set; }

    public string? PsoPerSecondDriver { get; set; }

    public DateTimeOffset? RecordingImportedAt { get; set; }

    public long? RecordedPipelines { get; set; }

    public string? RecordingInbox { get; set; }

    public string? RecordingIndexHash { get; set; }

    public bool IniIsUsers { get; set; }

    public string? RecorderExe { get; set; }

    public string? RecorderInstallDir { get; set; }

    public string? VulkanLayer { get; set; }

    public string? VulkanLayerSha { get; set; }

    /// <summary>
    /// The collections default to empty rather than null, so a record read from older JSON can be
    /// added to without a null check.
    /// </summary>
    public Dictionary<string, string> RecorderFiles { get; set; } = [];

    public List<string> VulkanInboxes { get; set; } = []; // the working folders our Vulkan copies live in, if the install moves before we check

    /// <summary>
    /// Entries here are counted and never deleted.
    /// </summary>
    public HashSet<string> RecorderOrphans { get; set; } = []; // the working inboxes we wrote into, and recordings we found and kept (to be counted, never deleted)

    public HashSet<string> CrashKeys { get; set; } = [];

    public string? RunsExe { get; set; }

    public string? RunsExeFrom { get; set; }

    public string? RunsExeBuild { get; set; }

    public DateTimeOffset? RunsExeAt { get; set; }

    public string? RunsExeWas { get; set; }

    public bool RunsExeProven { get; set; }

    public bool RunsExeRenderer { get; set; }

    public string? RecorderMoveFrom { get; set; }

    public string? RecorderMoveTo { get; set; } // what we moved the game's recorder DLL to, so we put it back

    public HashSet<string> CacheKeys { get; set; } = [];

    public HashSet<string> GameKeys { get; set; } = [];

    public Dictionary<string, string> GameKeyDrivers { get; set; } = [];

    /// <summary>
    /// Each entry maps new to old and is kept only while the old pack is still complete.
    /// </summary>
    public Dictionary<string, string> GameParts { get; set; } = []; // new part file name -> the base name the game still calls for, while the old pack is still complete

    public HashSet<string> KnownKeys { get; set; } = [];

    public HashSet<string> DisputedKeys { get; set; } = [];
    /// <summary>
    /// Null means nothing has been warmed yet. An empty set is a warm that covered no keys.
    /// </summary>
    public HashSet<string>? WarmedKeys { get; set; } // the key sets last warmed
    public HashSet<string>? WarmedParts { get; set; }
    public DateTimeOffset? KeysMissedAt { get; set; }
    public bool MissedTwice { get; set; }
    public bool KeysByPath { get; set; }
    public HashSet<string>? WarmedFiles { get; set; } // the key archives last warmed
    /// <summary>
    /// A size mismatch is taken to mean the archive no longer holds what was compiled.
    /// </summary>
    public Dictionary<string, long>? WarmedFileBytes { get; set; } // their sizes, the proof the file still holds what was compiled
    public Dictionary<string, long>? WarmedFileUsed { get; set; }
    public Dictionary<string, string>? WarmedFileIds { get; set; } // the steam parcel each warmed archive came from, where known
    public string? WarmedSteamParcId { get; set; } // the parcel the warmed keys were read out of
    public long? WarmedSteamParcBytes { get; set; } // and its size
    public string? LaunchedExeName { get; set; }
    public DateTimeOffset? LaunchedExeSeenAt { get; set; }
    public string? WarmedExeName { get; set; } // the exe the warmed keys were recorded on
    public bool WarmedAftermath { get; set; }
    public string? AftermathRetry { get; set; }
    public long? AftermathPlainHits { get; set; }
    public bool AftermathLost { get; set; }
    public LogFacts? SessionAftermath { get; set; }
    public DateTime? SessionAftermathAt { get; set; }
    public string? WarmedAgsApp { get; set; }
    public bool AgsMissed { get; set; }
    public string? AgsSeenApp { get; set; }
    public string? AgsSeenEngine { get; set; }
    public uint? AgsSeenAppVersion { get; set; }
    public uint? AgsSeenEngineVersion { get; set; }

    public string? AgsProbedKey { get; set; }
    public string? AgsProbedDriver { get; set; }
    public string? AgsProbedApp { get; set; }
    public string? AgsProbedEngine { get; set; }
    public bool AgsIneligible { get; set; }
    public bool AgsAntiCheatSeen { get; set; }
    public bool Careful { get; set; } // the cautious rules are on right now
    public NewShadersMode? NewShaders { get; set; }
    public bool? Maximum { get; set; }
    public bool? RayTracing { get; set; }
    public bool? Traversal { get; set; }
    public bool LeftOutOfAddAll { get; set; }
    public bool NoSharedHashes { get; set; }
    public bool SharedHashesOn { get; set; }
    public int? PlanCacheCapGB { get; set; } // what the plan was shrunk to fit
    /// <summary>
    /// Null means the cap is derived from the game's cache. PlanCacheCapGB holds the value the plan
    /// was actually fitted to.
    /// </summary>
    public int? CacheCapGB { get; set; } // null derives from the game's cache
    public bool Hidden { get; set; }

    public bool WarmedCareful { get; set; } // the cautious rules were on when the warmed keys were taken

    public StoppedCreated? StoppedCreated { get; set; }

    public LaunchCheck FirstLaunch { get; set; }

    public DateTimeOffset? UnreachedWarm { get; set; }

    public DateTimeOffset? UnreachedRecheckedAt { get; set; }

    public DateTimeOffset? UnreachedLifted { get; set; }

    public DateTimeOffset? CacheClearedAt { get; set; }

    public PlayWindow? LastPlay { get; set; }

    public bool RecordedLong { get; set; }

    public bool RtUnseen { get; set; }

    public DxApi? ApiOverride { get; set; }

    public string? ChosenExe { get; set; }

    public string? PlanApi { get; set; }

    public Dictionary<string, JsonObject>? ApiCompiles { get; set; }

    public string? PlanEngine { get; set; }

    public int? PlanFiltering { get; set; }

    public string? CompileFailedBuild { get; set; }

    public string? CompileFailedWhy { get; set; }

    public BeforeAfterRecord? BeforeAfter { get; set; }

    public Dictionary<string, string>? VulkanCacheEnv { get; set; }
    public string? VulkanDevice { get; set; }
    public List<string>? WarmedVulkanDevices { get; set; }
    public DateTimeOffset? RanElevated { get; set; }
    public DateTimeOffset? RecorderGoneSince { get; set; } // when the missing state was first observed
    public RecorderOverride? Recorder { get; set; }
    public bool RecordAlongsideMod { get; set; }
    public ChainedDll? RecorderChained { get; set; }
    public bool RecorderRollback { get; set; }
    public bool RecorderClaimed { get; set; }
    public string? RecorderFailure { get; set; }
    public bool OfflineRecord { get; set; }
    public bool AlwaysRecord { get; set; } // the player's standing instruction: record on every launch of this game
    public AntiCheat AlwaysRecordShown { get; set; } // what the anti-cheat showed the last time Always record was asked for
    public OfflineSession? OfflineSession { get; set; }
    public bool KeysPending { get; set; }
    public string? HeldKeys { get; set; }
    public int CreatingCompiles { get; set; }
}
/// <summary>
/// Every part of this record is optional, so a pick can be identified by name, by stamp or by exe
/// alone.
/// </summary>
public sealed record ShippingPick(string? Named, string? Stamp, string? Exe);

// the driver's compiling cache at the end of a warm, and the cache AS FOUND at its start, so the next warm can
// tell whether we moved the number
public sealed class BeforeAfterRecord
{
    public BeforeAfterStage? Stage { get; set; }

    public DateTimeOffset ArmedAt { get; set; }

    public string? DriverId { get; set; }

    /// <summary>
    /// The defaults, overlay on and a 5-minute window, apply when the record is first armed.
    /// </summary>
    public bool Overlay { get; set; } = true;

    public int Minutes { get; set; } = 5;

    public string? Build { get; set; }

    /// <summary>
    /// A Dirty record means Before includes bytes from a prepare rewrite, so the difference from
    /// After overstates the warm's effect.
    /// </summary>
    public bool Dirty { get; set; } // a prepare rewrite counted into it

    /// <summary>
    /// Before is the cache as found at the start of the warm and After is the cache at its end.
    /// Null means that side was not measured.
    /// </summary>
    public long? Before { get; set; }

    public long? After { get; set; }

    public string? Problem { get; set; }

    public bool ClearPending { get; set; }
    public bool Max { get; set; }
    public HashSet<string>? Survivors { get; set; }
    public bool? ClearGap { get; set; }
    public bool DxShared { get; set; }
}
