using BelraRex.Core.Warming;

namespace BelraRex.Core;

public enum Store { Steam, Epic, Xbox, Other, EA, Manual }

public enum AppTheme { System, Light, Dark }

/// <summary>
/// Off disables automatic compilation; the rest are levels.
/// </summary>
public enum AutoShaderCompilation { Off, Low, Medium, High }

/// <summary>
/// Steps of a before-and-after comparison, in order, ending at Done.
/// ClearBeforeDone and ClearAfterDone: the cache was cleared for that half and the game can be launched.
/// </summary>
public enum BeforeAfterStage { ClearBeforeDone, BeforeArmed, BeforePlaying, Compiling, AfterReady, ClearAfterDone, AfterArmed, AfterPlaying, Done }

public enum DriverUpdateMode { Ask, WhenIdle, Off }

public enum DxApi { D3D11, D3D12, Vulkan }

public enum GameStatus { Unsupported, NeedsRecording, Ready, Warmed, Stale, Uninstalled }

// PCI vendor ids.
public enum GpuVendor { Unknown = 0, Nvidia = 0x10DE, Amd = 0x1002, Intel = 0x8086, Qualcomm = 0x5143 }

/// <summary>
/// Compiling is the other name of Shader.
/// </summary>
public enum HitchCause { Shader, Other, Loading, Quitting, LoadingShaders, Toolkit, LoadingRenderPass, Decompressing, Compiling = Shader }

public enum NewShadersMode { Off, Notify, CompileAndNotify, CompileSilently }

/// <summary>
/// Paused, Done, Failed and Stopped sit among working stages, so order does not mean progress.
/// </summary>
public enum QueueStage
{
	Waiting, Indexing, Planning, Materializing, Warming, Merging, Paused, Done, Failed, Stopped, Saving, Finishing,
	/// <summary>Folding the driver cache into the library.</summary>
	Folding,
	// The same stages under the names the window uses.
	Pending = Waiting, Reading = Indexing, Preparing = Materializing, Handing = Merging, Finished = Done,
}

public enum Readiness { Ready, NeedsRecording, Unsupported }

public enum RtCacheGranularity { WholeObject, Collection }

/// <summary>
/// Values are explicit and not contiguous, so they may be stored or compared as numbers; reordering
/// names changes nothing.
/// </summary>
public enum Stage { Vertex = 1, Pixel = 2, Domain = 3, Hull = 4, Geometry = 5, Compute = 6, Amplification = 24, Mesh = 25, Library = 100 }

public enum StutterSeverity { Moderate, Severe }

public enum TraversalMode { Off, Recommended, All, Global = All }

public enum WarmOutcome { Completed, Stopped, Failed, Culprit, Finished = Completed }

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
