/*
 * Declares which UV-clamp layouts apply and how certain a provenance is.
 */
namespace BelraRex.Core.Planning;

public enum UvClampLayouts { None, Recorded }

public enum Provenance { Exact, Inferred, Guessed }
