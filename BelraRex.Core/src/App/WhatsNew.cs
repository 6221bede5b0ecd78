namespace BelraRex.Core.App;

using System.Text.RegularExpressions;

/// <summary>
/// What changed in the running version, rendered once for both front ends
/// from the changelog that is embedded in this assembly: what is new here is
/// exactly what shipped with this build.
///
/// AtStart decides whether the section is shown at startup and remembers
/// which version was seen.
/// </summary>
public static partial class WhatsNew
{
    /// <summary>
    /// The changelog embedded in this assembly (cached).
    /// </summary>
    public static string Changelog =>
        field ??= ContentFile.Embedded("BelraRex.Core.CHANGELOG.md");

    /// <summary>
    /// A released version's heading. An "## [Unreleased]" heading does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"^## \[(\d+\.\d+\.\d+)\]")]
    private static partial Regex Released();

    /// <summary>
    /// A bold line of its own: the area headings the pre-1.4 notes carry
    /// under each version.
    /// </summary>
    [GeneratedRegex(@"^\*\*([^*]+)\*\*\s*$")]
    private static partial Regex Subheading();

    /// <summary>
    /// A line that names the operating system it applies to.
    /// </summary>
    [GeneratedRegex(@"^On (?<os>Windows|Linux)(,| with )")]
    private static partial Regex OnOs();

    /// <summary>
    /// Bold, inline code, and an https link: everything the renderer knows how
    /// to style. Anything else stays as its literal text.
    /// </summary>
    [GeneratedRegex(@"\*\*(?<b>[^*]+)\*\*|`(?<c>[^`]+)`|\[(?<t>[^\]]+)\]\((?<u>https://[^)\s]+)\)")]
    private static partial Regex Inline();

    /// <summary>
    /// Splits markdown into spans: bold, code, https links, and plain text
    /// everywhere else.
    /// </summary>
    public static IReadOnlyList<Span> Spans(string text)
    {
        List<Span> spans = [];
        int at = 0;

        foreach (Match match in Inline().Matches(text))
        {
            // A link whose address is not a valid https URI stays with the
            // plain text around it.
            if (match.Groups["u"].Success
                && (!Uri.TryCreate(match.Groups["u"].Value, UriKind.Absolute,
                    out Uri uri) || uri.Scheme != Uri.UriSchemeHttps))
            {
                // Skipped without moving at, so the link's literal text is taken into the next
                // plain span.
                continue;
            }

            // Text between the previous match and this one; an empty gap adds no span.
            if (match.Index > at)
            {
                spans.Add(new Span(text[at..match.Index]));
            }

            spans.Add(match.Groups["b"].Success
                ? new Span(match.Groups["b"].Value, SpanKind.Bold)
                : match.Groups["c"].Success
                    ? new Span(match.Groups["c"].Value, SpanKind.Code)
                    : new Span(match.Groups["t"].Value, SpanKind.Link,
                        match.Groups["u"].Value));

            // Matches come in order and never overlap, so at only moves forward.
            at = match.Index + match.Length;
        }

        // Empty text gives an empty list.
        if (at < text.Length)
        {
            spans.Add(new Span(text[at..]));
        }

        return spans;
    }

    /// <summary>
    /// The changelog heading for a version: its Major.Minor.Patch, which is
    /// the heading of each release section.
    /// </summary>
    private static string Key(AppVersion v) =>
        $"{v.Major}.{v.Minor}.{v.Patch}";

    /// <summary>
    /// One version's section, the other OS's lines left out. A section with no
    /// entries of its own yields no section.
    /// </summary>
    /// <param name="changelog">The changelog to read.</param>
    /// <param name="version">The version to select, as Major.Minor.Patch.</param>
    public static WhatsNewSection Section(string changelog, string version)
    {
        List<WhatsNewLine> lines = [];
        bool current = false;
        // Holds whether the last bullet was for the other operating system, so that bullet's
        // wrapped lines are dropped with it.
        bool other = false;

        foreach (string raw in changelog.Split('\n'))
        {
            string line = raw.TrimEnd('\r');

            // Every version heading, Unreleased included, ends the previous section.
            if (line.StartsWith("## "))
            {
                // "## [3.0.0]": the version is matched with its brackets, so
                // a longer version that starts the same does not match.
                current = line.Contains("[" + version + "]");
                continue;
            }

            if (!current)
            {
                continue;
            }

            if (line.StartsWith("### "))
            {
                lines.Add(new WhatsNewLine(line[4..].Trim(), true, true));
                continue;
            }

            // The pre-1.4 notes carry their own area headings, as bold lines
            // of their own under each release.
            Match group = Subheading().Match(line);

            if (group is { Success: true })
            {
                lines.Add(new WhatsNewLine(
                    group.Groups[1].Value.Trim(), true, false));
                continue;
            }

            if (line.StartsWith("- "))
            {
                // Set on every bullet, so a bullet that names no system clears it for the lines
                // after it.
                other = OtherOs(line[2..]);
                if (!other)
                {
                    lines.Add(new WhatsNewLine(line[2..].Trim()));
                }
            }
            else if (line.StartsWith("  ") && line.Trim().Length > 0
                && !other && lines.Count > 0 && !lines[^1].Heading)
            {
                // A wrapped continuation of the previous bullet.
                lines[^1] = new WhatsNewLine(
                    lines[^1].Text + " " + line.Trim());
            }
        }

        // Walking backwards lets a removal empty the heading before it. For example, "### Fixed"
        // then "**UI**" with nothing after removes both. A group heading followed by an area
        // heading stays, but an area heading followed by any heading goes.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (lines[i] is { Heading: true }
                && (i + 1 == lines.Count
                    || lines[i + 1] is { Heading: true }
                        && (!lines[i].Group || lines[i + 1].Group)))
            {
                lines.RemoveAt(i);
            }
        }

        // Headings alone, or no lines at all, give null.
        if (!lines.Any(l => !l.Heading))
        {
            return null;
        }

        // Shortened only after continuations are joined, so the cut can fall inside a wrapped
        // line.
        return new WhatsNewSection(version, [.. lines.Select(l =>
            l.Heading ? l : new WhatsNewLine(FirstSentence(l.Text)))]);
    }

    /// <summary>
    /// Whether a line names an operating system other than this one. Lines
    /// that name none are for both.
    /// </summary>
    private static bool OtherOs(string text)
    {
        Match os = OnOs().Match(text);
        return os is { Success: true }
            && !OperatingSystem.IsOSPlatform(os.Groups["os"].Value);
    }

    /// <summary>
    /// An entry's first sentence, which the changelog leads with and the
    /// detail after it.
    /// </summary>
    private static string FirstSentence(string s)
    {
        int end = s.IndexOf(". ", StringComparison.Ordinal);
        // With no ". ", or one at the very start, the whole text is kept. "Adds a tray. Also
        // logs." gives "Adds a tray."
        return end <= 0 ? s : s[..(end + 1)];
    }

    /// <summary>
    /// The section for the About panel: the running version's own section,
    /// or the latest released one when that version has none.
    /// </summary>
    public static WhatsNewSection ForAbout(AppVersion v)
    {
        WhatsNewSection section = Section(Changelog, Key(v));
        if (section is null)
        {
            // The first released heading in file order. The Unreleased heading never matches.
            Match latest = Changelog.Split('\n').Select(l => Released().Match(l))
                .FirstOrDefault(m => m.Success);
            if (latest is null)
            {
                return null;
            }
            // This can still be null when that section has no entries of its own.
            section = Section(Changelog, latest.Groups[1].Value);
        }
        return section;
    }

    /// <summary>
    /// The section to show at startup, or null: nothing once the running
    /// version has been seen, and nothing on the first run. The version is
    /// remembered as seen on the first run and whenever a section is shown.
    /// </summary>
    /// <param name="store">Where the seen version is kept.</param>
    /// <param name="firstRun">Whether this is the app's first run.</param>
    /// <param name="v">The running version.</param>
    /// <param name="changelog">The changelog to read, or null for the embedded one.</param>
    public static WhatsNewSection AtStart(AppStore store, bool firstRun,
        AppVersion v, string changelog = null)
    {
        NewsSeen seen = store.LoadNewsSeen();
        // Already seen, so nothing is shown and nothing is written.
        if (seen.WhatsNew == Key(v))
        {
            return null;
        }

        WhatsNewSection section = firstRun
            ? null : Section(changelog ?? Changelog, Key(v));
        // When it is not the first run and the section is null, the version stays unseen and is
        // checked again at the next start.
        if (firstRun || section is not null)
        {
            store.SaveNewsSeen(seen with { WhatsNew = Key(v) });
        }

        return section;
    }
}
