/*
 * Classifies an addon by whether and how it touches pipelines.
 */
namespace BelraRex.Core.Games;

public enum AddonKind { NotPipeline, ReplacesShaders, LayoutInjecting }
