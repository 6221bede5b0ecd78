/*
 * Declares compatibility status values and a separate enum of outcome choices.
 */
namespace BelraRex.Core.App;

public enum CompatStatus { Compiled, Partly, NotSupported, Failed, NotCompiled, None, InProgress, Partial, Finished }

public enum CompatChoice { Gone, Better, NoHelp, Worse, NoStart, NotCompiled, NoStutterBefore }
