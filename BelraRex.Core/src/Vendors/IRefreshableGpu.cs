/*
 * Lets a GPU source refresh adapter info and supply a fallback version.
 */
namespace BelraRex.Core.Vendors;

public interface IRefreshableGpu
{
	bool Refresh(GpuInfo adapter);
	string? FallbackVersion(string umd);
}
