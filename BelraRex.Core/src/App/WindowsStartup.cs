using System.IO;
using System.Security;
namespace BelraRex.Core.App;
public static class WindowsStartup
{
	public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	public const string ValueName = "BelraRex";
	public const string TrayArg = "--tray";
	/// <summary>
	/// The exe path is always quoted, so a path with spaces reads back as one program when the Run
	/// value is parsed.
	/// </summary>
	public static string Command(string appExe) => $"\"{appExe}\" {TrayArg}";
	public static bool Set(bool on, string appExe, Func<string?> read, Action<string?> write)
	{
		string? current = read();
		string? desired = on ? Command(appExe) : null;
		// Turning off only deletes a value that names this exe; a Run entry pointing at another
		// copy is left alone.
		if (current == desired || (!on && !PointsAt(current, appExe))) return false;
		write(desired); return true;
	}
	public static bool Reconcile(bool on, string appExe, bool installed, Func<string?> read, Action<string?> write, Func<string, bool> exists)
	{
		string? current = read();
		string? desired = on ? Command(appExe) : null;
		// A missing value, or one naming a file that no longer exists, counts as stale for an
		// installed build and is rewritten even if it names another exe.
		bool stale = on && installed && (current is null ? true : Target(current) is { } t && !exists(t));
		// Without staleness, a value naming another program is never overwritten, so a second copy
		// cannot take over the entry.
		if (current == desired || (!stale && !PointsAt(current, appExe))) return false;
		write(desired); return true;
	}
	// The Run value is ours to write only from a release bundle. A registry
	// that cannot be reached leaves it as it was.
	public static bool Apply(bool byUser, bool release, bool on, string appExe, bool installed, Func<string?> read, Action<string?> write, Func<string, bool> exists)
	{
		// Outside a release bundle the registry is never read or written.
		if (!release) return false;
		// A user toggle applies the choice directly; otherwise the stored choice is reconciled
		// with what the registry holds.
		try { return byUser ? Set(on, appExe, read, write) : Reconcile(on, appExe, installed, read, write, exists); }
		catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException) { return false; }
	}
	public static bool PointsAt(string? command, string exe)
	{
		string? points = Target(command);
		string? mine = Normalize(exe);
		// Two paths match only if both are fully qualified, compared without case.
		return points is not null && mine is not null && string.Equals(points, mine, StringComparison.OrdinalIgnoreCase);
	}
	// What a Run command names as its program: a quoted path, or an
	// unquoted one up to its .exe or else its first space. A relative
	// program name is never ours.
	static string? Target(string? command)
	{
		if (string.IsNullOrWhiteSpace(command)) return null;
		string rest = command.Trim();
		// Searching from index 1 skips a leading quote; with no closing quote the rest of the
		// string is taken as the path.
		int close = rest.IndexOf('"', 1);
		int dot = rest.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
		return Normalize(rest[0] == '"' ? (close > 0 ? rest[1..close] : rest[1..])
			: dot >= 0 ? rest[..(dot + 4)] : rest.Split(' ')[0]);
	}
	// A long-path or device prefix names the same file; an unqualified or
	// invalid path names none.
	static string? Normalize(string path)
	{
		path = path.Trim();
		// "\\?\UNC\server\share" becomes "\\server\share" so both spellings compare equal.
		if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path[8..];
		else if (path.StartsWith(@"\\?\")) path = path[4..];
		if (!Path.IsPathFullyQualified(path)) return null;
		try { return Path.GetFullPath(path); } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
	}
	public static string? ReadRegistry()
	{
		using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
		object? raw = key?.GetValue(ValueName);
		// A non-string value is compared by its text, so it never equals the command and gets
		// replaced when written.
		return raw is string s ? s : raw is null ? null : raw.ToString() ?? "";
	}
	public static void WriteRegistry(string? value)
	{
		using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
		// Deleting a value that is absent does not throw.
		if (value is null) key.DeleteValue(ValueName, false);
		else key.SetValue(ValueName, value);
	}
}
