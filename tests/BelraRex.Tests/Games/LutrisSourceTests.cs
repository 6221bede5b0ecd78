using System.Runtime.InteropServices;
using BelraRex.Core;
using BelraRex.Core.Games;

namespace BelraRex.Tests.Games;

/// <summary>Lutris over a made-up home: its games come from its SQLite list, read through the
/// system's SQLite.</summary>
public sealed class LutrisSourceTests
{
    [Fact]
    public void LutrisListsItsInstalledWineGamesFromPgaDb()
    {
        using var home = new TempHome();
        var exe = home.Write("Games/LG/Game.exe", "MZ");
        home.Write(".local/share/lutris/games/lutris-game-1.yml", $"game:\n  exe: {exe}\n  prefix: {home.Home}/pfx\n");
        home.Write(".local/share/lutris/games/gone-2.yml", $"game:\n  exe: {home.Home}/Games/LG/Gone.exe\n");
        home.Write(".local/share/lutris/games/native-3.yml", $"game:\n  exe: {exe}\n");
        Sqlite.Run(Path.Combine(home.Home, ".local/share/lutris/pga.db"),
            "create table games(id integer primary key, name text, slug text, runner text, directory text, configpath text, installed integer);"
            + "insert into games values(1, 'Lutris Game', 'lutris-game', 'wine', null, 'lutris-game-1', 1);"
            + "insert into games values(2, 'Gone', 'gone', 'wine', null, 'gone-2', 1);"
            + "insert into games values(3, 'Native', 'native', 'linux', null, 'native-3', 1);");

        var games = new LutrisSource().Discover();

        Assert.Equal([new Game("lutris:1", "Lutris Game", Store.Other, Path.GetDirectoryName(exe)!, exe)], games);
    }

    /// <summary>Makes a SQLite database through the system's library, as Lutris would have.</summary>
    private static class Sqlite
    {
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)] string file, out nint db);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_exec(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, nint callback, nint arg, nint error);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(nint db);

        public static void Run(string file, string sql)
        {
            Assert.Equal(0, sqlite3_open(file, out var db));
            try { Assert.Equal(0, sqlite3_exec(db, sql, 0, 0, 0)); }
            finally { sqlite3_close(db); }
        }
    }
}
