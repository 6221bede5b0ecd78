/*
 * Declares library show filters, sort orders with paired directions, and similar-system verdicts.
 */
namespace BelraRex.Core.App;

public enum SimilarSystems { Helped, NoHelp, Warning }

public enum LibraryShow { All, NotSupported, ReadyToCompile, Compiled, CompiledByBelraRex }

public enum LibrarySort { Status, NameAscending, NameDescending, PipelinesDescending, PipelinesAscending, CacheDescending, CacheAscending }
