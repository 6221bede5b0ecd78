using System.Text.Json;
using System.Text.Json.Serialization;
using BelraRex.Core.App;

namespace BelraRex.Core.Games;

/// Games that share one installed app's data. The catalogue is embedded; each
/// collection's ids, exes and data folders are the catalogue's own.
///
/// The app id installs the data, and each member is a game of its own.
public static class Collections {
	/// One per collection. Never null; empty is possible.
	private static readonly List<IReadOnlyList<CollectionGame>> All = Parse(ContentFile.Embedded("BelraRex.Core.Games.collections.json"));

	/// The collections whose members run from the app's own folder. Those filed
	/// under a member's folder are left out here.
	public static IReadOnlyList<IReadOnlyList<CollectionGame>> Current { get; } =
		[.. All.Where(c => !InOwnFolders(c))];

	/// Its shared data is filed under a member's folder: its first game's first
	/// exe is a path, not a bare file name.
	private static bool InOwnFolders(IReadOnlyList<CollectionGame> c) => !IsName(c[0].Exes[0]);

	/// <summary>
	/// True only when the exe comes back from GameFiles.Under unchanged as its own file name, so a
	/// name with any folder part in it counts as a path.
	/// </summary>
	private static bool IsName(string exe) => Path.GetFileName(GameFiles.Under("", exe)) == exe;

	/// The .json's own rules, for whoever needs to check a file by hand — the
	/// catalogue, the tests of it, anything that reads one offline.
	internal static List<IReadOnlyList<CollectionGame>> Parse(string json)
	{
		var l = ContentFile.Read<ListFile>(json, ContentFile.MaxBytes);
		if (l is null) throw new InvalidDataException("collections.json");
		var all = new List<IReadOnlyList<CollectionGame>>();
		var taken = new HashSet<string>();
		foreach (var c in l.Collections)
		{
			if (c.Games.Length < 2) throw new InvalidDataException("collections.json: a collection of one game");
			// Whether the collection is filed under members' folders is decided by its first
			// game's first exe alone, and every exe of every member must then take the same form.
			var own = c.Games[0].Exes is [var name, ..] && !IsName(name);
			foreach (var g in c.Games)
			{
				// Ids and names are limited to 128 characters, and each id may appear only once
				// across the whole catalogue. A later member's id must start with the first game's
				// id and a colon. Each exe must end in .exe; it is a bare name, or, when filed
				// under members' folders, a path inside that member's Data with no "..". Data must
				// be relative and may not contain "..".
				if (!ContentFile.Text(g.Id, 128) || !ContentFile.Text(g.Name, 128) || !taken.Add(g.Id) ||
					(g != c.Games[0] && !g.Id.StartsWith(c.Games[0].Id + ":", StringComparison.Ordinal)) ||
					g.Exes.Length == 0 ||
					g.Exes.Any(x => !x.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
						(own ? !x.StartsWith(g.Data + "\\", StringComparison.OrdinalIgnoreCase) || x.Split('\\', '/').Contains("..") : !IsName(x))) ||
					!ContentFile.Text(g.Data, 260) ||
					Path.IsPathRooted(g.Data) || g.Data.Split('\\', '/').Contains(".."))
					throw new InvalidDataException("collections.json: " + g.Id);
			}
			// Entries are checked in full before the collection is added, so one bad member fails
			// the whole file.
			all.Add([.. c.Games.Select(e => new CollectionGame(e.Id, e.Name, e.Exes, e.Data))]);
		}
		return all;
	}

	/// The collection a game belongs to and its entry there, among the current
	/// collections; null when it belongs to none.
	public static (IReadOnlyList<CollectionGame> Collection, CollectionGame Member)? Member(string gameId)
	{
		// Only Current is searched, so a member of a collection filed under its members' folders
		// gets null here.
		foreach (var co in Current)
		{
			var g = co.FirstOrDefault(e => e.Id == gameId);
			if (g is not null) return (co, g);
		}
		return null;
	}

	/// The collection's first game, when another of its members is the one being
	/// opened; null otherwise.
	public static string? RecordedBy(string gameId)
		=> Member(gameId) is ({ } co, _) && co[0].Id != gameId ? co[0].Id : null;

	/// The exes a game runs as, when it is a member of a collection and its exe
	/// is one of them. Null otherwise.
	public static string[]? Exes(Game g)
	{
		// Only the file name of ExePath is compared, case-insensitively, so the folder the game
		// runs from plays no part.
		if (Member(g.Id) is (_, { Exes: { } exes }) &&
			exes.Contains(Path.GetFileName(g.ExePath), StringComparer.OrdinalIgnoreCase)) return exes;
		return null;
	}

	/// Every exe of the collections that have a member running as this one, as
	/// found beside it.
	public static IEnumerable<string> ExesBeside(string exe)
		=> Current.Where(c => c.Any(e => e.Exes.Contains(Path.GetFileName(exe), StringComparer.OrdinalIgnoreCase)))
			.SelectMany(c => c.SelectMany(e => e.Exes)).Select(x => GameFiles.Find(Path.GetDirectoryName(exe)!, x));

	/// Its games installed, or none when the collection's first game isn't among
	/// them.
	public static List<Game> Expand(Game app)
	{
		// A collection filed under its members' folders gives each member its data
		// folder; the rest keep the app's.
		var co = All.FirstOrDefault(c => c[0].Id == app.Id);
		// Expand searches All, not Current, so collections filed under members' folders expand
		// too.
		if (co is null) return new List<Game>();
		var own = InOwnFolders(co);
		var games = (from g in co
					let exe = g.Exes.Select(x => GameFiles.Find(app.InstallDir, x)).FirstOrDefault(File.Exists)
					where exe is not null
					select app with { Id = g.Id, Name = g.Name, ExePath = exe,
						InstallDir = own ? GameFiles.Find(app.InstallDir, g.Data) : app.InstallDir }).ToList();
		// The first game must be among those found: members 2 and 3 alone give an empty list.
		return games.Count > 0 && games[0].Id == co[0].Id ? games : new();
	}

	/// The app's own folder for a member of a collection filed under its members'
	/// folders, when its `InstallDir` ends in the member's data folder.
	/// Otherwise the game's own `InstallDir`.
	public static string? AppDir(Game g)
	{
		var m = All.Where(InOwnFolders).SelectMany(c => c).FirstOrDefault(e => e.Id == g.Id);
		var folder = Path.TrimEndingDirectorySeparator(g.InstallDir);
		if (m is null || !folder.EndsWith(Path.DirectorySeparatorChar + GameFiles.Under("", m.Data), StringComparison.OrdinalIgnoreCase))
			return g.InstallDir;
		// The data folder and its separator are cut off: "C:\X\Games\Y" with Data "Games\Y" drops
		// 8 characters, leaving "C:\X".
		return folder[..^(m.Data.Length + 1)];
	}

	private sealed record Entry(string Id, string Name, string[] Exes, string Data);

	private sealed record Collection(Entry[] Games);

	private sealed record ListFile(Collection[] Collections, string? About = null);
}
