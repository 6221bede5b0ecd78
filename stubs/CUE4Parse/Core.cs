// Stands in for CUE4Parse's core value types: FGuid, EGame, VersionContainer, FArchive and
// InvalidAesKeyException, with the members BelraRex.Core uses.
namespace CUE4Parse.UE4.Objects.Core.Misc
{
    /// <summary>Unreal's GUID: four 32-bit parts.</summary>
    public readonly record struct FGuid(uint A, uint B, uint C, uint D);
}

namespace CUE4Parse.UE4.Versions
{
    /// <summary>
    /// The Unreal engine versions. Each version leaves room below the next one for games built on it,
    /// numbered as the version plus one, two, ...
    /// </summary>
    public enum EGame
    {
        GAME_UE5_0 = 0x5000000,
        GAME_UE5_1 = GAME_UE5_0 + (1 << 4),
        GAME_UE5_2 = GAME_UE5_0 + (2 << 4),
        GAME_UE5_3 = GAME_UE5_0 + (3 << 4),
        GAME_UE5_4 = GAME_UE5_0 + (4 << 4),
        GAME_UE5_5 = GAME_UE5_0 + (5 << 4),
        GAME_UE5_6 = GAME_UE5_0 + (6 << 4),
        GAME_UE5_7 = GAME_UE5_0 + (7 << 4),
    }

    /// <summary>The engine version and options an archive is read with.</summary>
    public class VersionContainer
    {
        public EGame Game { get; }

        public VersionContainer(EGame game = EGame.GAME_UE5_7) => Game = game;
    }
}

namespace CUE4Parse.UE4.Readers
{
    /// <summary>A readable Unreal archive.</summary>
    public abstract class FArchive : IDisposable
    {
        public abstract string Name { get; }

        public virtual void Dispose() { }
    }
}

namespace CUE4Parse.UE4.Exceptions
{
    /// <summary>A container that doesn't open under the key it was given.</summary>
    public class InvalidAesKeyException(string message) : Exception(message);
}
