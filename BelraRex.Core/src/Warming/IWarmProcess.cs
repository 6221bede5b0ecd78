/*
 * Abstracts a warming process: read its output, await its nullable exit code, suspend or kill it.
 */
using System.IO;
namespace BelraRex.Core.Warming;

interface IWarmProcess
{
	TextReader Output { get; }
	Task<int?> Exited { get; }
	bool HasExited { get; }
	void Suspend(bool suspend);
	void Kill();
}
