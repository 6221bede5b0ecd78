/*
 * Declares where a Fossilize cache came from; Physical is another name for Ours.
 */
using System.Buffers;
using System.Buffers.Binary;
using ZstdSharp;
namespace BelraRex.Core.Vulkan;

public enum FozOrigin { Ours, SteamLocal, SteamDownload, Community, Physical = Ours }
