/*
 * Declares two ways a Steam entry may be coded: stored or leaf dictionary.
 */
namespace BelraRex.Core.Vendors;

public enum SteamEntryCoding { Stored, LeafDictionary }
