namespace BelraRex.Core;

public enum Store { Steam, Epic, Xbox, Other, EA, Manual }

public enum AppTheme { System, Light, Dark }

/// <summary>
/// Off disables automatic compilation; the rest are levels.
/// </summary>
public enum AutoShaderCompilation { Off, Low, Medium, High }

/// <summary>
/// Steps of a before-and-after comparison, in order, ending at Done.
/// </summary>
public enum BeforeAfterStage { BeforeArmed, BeforePlaying, Compiling, AfterReady, AfterArmed, AfterPlaying, Done }

public enum DriverUpdateMode { Ask, WhenIdle, Off }

public enum DxApi { D3D11, D3D12, Vulkan }

public enum GameStatus { Unsupported, NeedsRecording, Ready, Warmed, Stale }

// PCI vendor ids.
public enum GpuVendor { Unknown = 0, Nvidia = 0x10DE, Amd = 0x1002, Intel = 0x8086, Qualcomm = 0x5143 }

public enum HitchCause { Shader, Other, Loading, Quitting, LoadingShaders }

public enum NewShadersMode { Off, Notify, CompileAndNotify, CompileSilently }

/// <summary>
/// Paused, Done, Failed and Stopped sit among working stages, so order does not mean progress.
/// </summary>
public enum QueueStage { Waiting, Indexing, Planning, Materializing, Warming, Merging, Paused, Done, Failed, Stopped, Saving, Finishing }

public enum Readiness { Ready, NeedsRecording, Unsupported }

public enum RtCacheGranularity { WholeObject, Collection }

/// <summary>
/// Values are explicit and not contiguous, so they may be stored or compared as numbers; reordering
/// names changes nothing.
/// </summary>
public enum Stage { Vertex = 1, Pixel = 2, Domain = 3, Hull = 4, Geometry = 5, Compute = 6, Amplification = 24, Mesh = 25, Library = 100 }

public enum StutterSeverity { Moderate, Severe }

public enum TraversalMode { Off, Recommended, All }

public enum WarmOutcome { Completed, Stopped, Failed }

public enum WarmPriority { BelowNormal, Idle }

public interface IGameSource
{
	Store Store { get; }
	IReadOnlyList<Game> Discover();
}

public interface ILeavesOut
{
	/// <summary>
	/// Returns true for a string that is to be left out.
	/// </summary>
	Func<string, bool> LeftOut { get; set; }
}

public interface IPlanner
{
	PlanCheck Check(Game game, EngineInfo engine, Recording recording, VendorCaps caps);
	/// <summary>
	/// By default a plan is not maximal and includes ray tracing.
	/// </summary>
	Plan Build(Game game, EngineInfo engine, ShaderIndex index, Recording recording, VendorCaps caps, string outDir, IProgress<string> log, CancellationToken ct, bool maximum = false, bool rayTracing = true);
	void Materialize(Plan plan, Game game, EngineInfo engine, IEngineReader reader, Recording recording, string workDir, CancellationToken ct);
}

public interface IWarmer
{
	IWarmRun Start(Game game, string workDir, WarmOptions options, IProgress<WarmProgress> progress);
}
