using System.Text.Json;
using BelraRex.Core.App;
using BelraRex.Core.Games;

namespace BelraRex.Core.Games;

/// <summary>
/// One game in a collection: its id, the name shown, its exes and its data folder.
/// </summary>
public sealed record CollectionGame(string Id, string Name, string[] Exes, string Data);
