/*
 * Exposes a pending game, a folder, and a restore returning a list of strings.
 */
namespace BelraRex.Core.Vendors;

public interface IBeforeRunAside
{
	string PendingGame { get; }
	string Folder { get; }
	bool AfterRunReads { get; }
	List<string> Restore(string? old = null);
}
