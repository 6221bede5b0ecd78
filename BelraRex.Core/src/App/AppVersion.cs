using System.Reflection;

namespace BelraRex.Core.App;

/// <summary>
/// A BelraRex version, Major.Minor.Patch with an optional pre-release label: "1.4.0" or
/// "1.5.0-beta.2". The label's first word is the channel ("alpha", "beta"); a version without one
/// is on the stable channel.
/// </summary>
public sealed record AppVersion(int Major, int Minor, int Patch, string? Label = null) : IComparable<AppVersion>
{
    /// <summary>The running build's version, as the project file set it.</summary>
    public static AppVersion Current { get; } =
        Parse(typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0])
        ?? new(0, 0, 0);

    public string Channel => Label is null ? "stable" : Label.Split('.')[0].ToLowerInvariant();

    /// <summary>Null when the text is not Major.Minor.Patch with an optional "-label".</summary>
    public static AppVersion? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var (core, label) = text.Trim().Split('-', 2) is var p && p.Length == 2 ? (p[0], p[1]) : (p[0], null);
        var parts = core.Split('.');
        if (parts.Length != 3 || label is "") return null;
        var n = new int[3];
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n[i])) return null;
        return new(n[0], n[1], n[2], label);
    }

    /// <summary>By number; at the same number a pre-release comes before the release.</summary>
    public int CompareTo(AppVersion? other)
    {
        if (other is null) return 1;
        var c = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (c != 0) return c;
        if (Label is null || other.Label is null) return (Label is null ? 1 : 0) - (other.Label is null ? 1 : 0);
        // Label words compare one by one, numbers as numbers: beta.2 comes before beta.10.
        var (a, b) = (Label.Split('.'), other.Label.Split('.'));
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            c = long.TryParse(a[i], out var x) && long.TryParse(b[i], out var y) ? x.CompareTo(y) : string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (Label is null ? "" : "-" + Label);
}
