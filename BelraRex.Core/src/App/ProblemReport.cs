using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelraRex.Core.App;

/// <summary>
/// The engine's half of reporting a problem: everything the engine vouches for, masked, as one
/// text, and the request that sends it. The UI owns the prompt, the card, and whatever gets
/// added to the report: the display mode, the files the user checked, their own words.
/// </summary>
public static class ProblemReport
{
    public const int MaxLogLines = 50;
    public const int MaxLineChars = 300;
    public const int MaxMessageChars = 4000;
    public const int MaxHitches = 20;
    public const int MaxTraversalChars = 700;
    public const int MaxWarmLines = 80;
    public const int MaxWarmBytes = 10 * 1024;

    /// <summary>
    /// Masked once more as a whole: user text can carry anything, and a user name in a reported
    /// path is the commonest of it.
    /// </summary>
    public static string Build(string appVersion, string game, string store,
        string? vendor, string? gpu, string? driver, string system,
        IEnumerable<(string File, string Content)> page,
        IEnumerable<string> log, Masker mask,
        IReadOnlyList<string>? traversal = null,
        (DateTime Written, IReadOnlyList<string> Lines)? warm = null)
    {
        var b = new StringBuilder();
        void Line(string line)
        {
            var s = mask.Mask(line);
            // Cut after masking, so a cut can never leave part of a name unmasked. The ellipsis
            // marks the cut.
            b.AppendLine(s.Length > MaxLineChars ? s[..MaxLineChars] + "…" : s);
        }
        b.AppendLine($"BelraRex {appVersion}");
        b.AppendLine($"Game: {game} ({store})");
        b.AppendLine($"GPU: {gpu ?? "unknown"} ({vendor ?? "unknown vendor"}), driver {driver ?? "unknown"}");
        b.AppendLine(system);

        b.AppendLine();
        b.AppendLine("On the game's page:");
        // Page contents are neither masked nor cut here. The final pass masks them, and each
        // file's text stays on one line.
        foreach (var (file, content) in page)
            if (!string.IsNullOrWhiteSpace(content))
                b.AppendLine($"{file}: {content.ReplaceLineEndings(" ")}");

        // A null log leaves the section out. An empty one shows it as (none).
        if (log != null)
        {
            b.AppendLine();
            b.AppendLine("app.log, the latest lines about this game:");
            var any = false;
            foreach (var line in log) { Line(line); any = true; }
            if (!any) b.AppendLine("(none)");
        }

        if (warm is { } failed && failed.Lines is { Count: > 0 })
        {
            b.AppendLine();
            // TailLines gives the stamp in UTC, hence the Z.
            b.AppendLine($"warm-failed.log, the last failed compile ({failed.Written:yyyy-MM-dd HH:mm:ss}Z), its last lines:");
            foreach (var line in failed.Lines) Line(line);
        }

        if (traversal is { Count: > 0 })
        {
            b.AppendLine();
            b.AppendLine("Traversal, the game's belrarex.log, its last session:");
            foreach (var line in traversal)
            {
                var s = mask.Mask(line);
                // Traversal lines are cut at the wider MaxTraversalChars, not MaxLineChars.
                b.AppendLine(s.Length > MaxTraversalChars ? s[..MaxTraversalChars] + "…" : s);
            }
        }

        return mask.Mask(b.ToString().TrimEnd());
    }

    static readonly Regex Hitch = new(@"\] traversal: frame at [\d.]+ s: (\d+(?:\.\d+)?) ms in ", RegexOptions.CultureInvariant);
    /// <summary>
    /// Drops the padding after the opening bracket of a line's stamp.
    /// </summary>
    static readonly Regex Stamp = new(@"^\[\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// A line that reports non-local usage is not taken as the VRAM verdict.
    /// </summary>
    static readonly Regex Vram = new(@"(?<!non-)\blocal usage \d+ of \d+ MB", RegexOptions.CultureInvariant);

    /// <summary>
    /// A record of the last session's log worth reporting: its first probe line, its last VRAM
    /// verdict, the worst hitches in the order they came, and its last pool line.
    /// Enough to place the machine relative to the others reporting the same game, and small
    /// enough that masking it and having a person read it costs nothing.
    /// </summary>
    public static IReadOnlyList<string> TraversalLines(string belrarexLog)
    {
        var session = new List<string>();    // since the last load event
        var condensed = new List<string>();   // the last session that had lines
        // Only traversal lines with no drive path, backslash or <game>/<system32> placeholder are
        // kept. Each load line starts a new session.
        foreach (var line in Read(belrarexLog))
        {
            if (line.Contains("] loaded into ", StringComparison.Ordinal))
            {
                // A load with no traversal lines after it doesn't displace the last session that
                // had some.
                if (session.Count > 0) condensed = session;
                session = [];
            }
            else if (line.Contains("] traversal: ", StringComparison.Ordinal) && !PathLike.IsMatch(line))
                session.Add(Stamp.Replace(line, "["));
        }
        // Lines after the last load, or in a log with no load line at all, form the last session
        // too.
        if (session.Count > 0) condensed = session;

        // The MaxHitches slowest frames, put back in log order. With hitches of 5, 40 and 12 ms
        // and a limit of 2, the 40 and 12 ms lines are kept as they appeared. The regex admits
        // only digits with an optional fraction, so the invariant parse cannot fail.
        var hitches = condensed.Select((l, i) => (l, i, m: Hitch.Match(l)))
            .Where(h => h.m.Success)
            .OrderByDescending(h => double.Parse(h.m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))
            .Take(MaxHitches).OrderBy(h => h.i).Select(h => h.l);

        var kept = new List<string>();
        // A missing probe or VRAM line is skipped, not reported empty. The order is probe, VRAM,
        // hitches, pool.
        kept.AddRange(new[] { condensed.FirstOrDefault(l => l.Contains("] traversal: probe ", StringComparison.Ordinal)), condensed.LastOrDefault(l => Vram.IsMatch(l)) }.OfType<string>());
        kept.AddRange(hitches);
        kept.AddRange(new[] { condensed.LastOrDefault(l => l.Contains("] traversal: pool: ", StringComparison.Ordinal)) }.OfType<string>());
        return kept;
    }

    static readonly Regex PathLike = new(@"[A-Za-z]:/|\\|<(?:game|system32)>", RegexOptions.CultureInvariant);

    /// <summary>
    /// The latest logged lines about a game, from the rotated log and the current one: those that
    /// hold any of the given terms of three characters or more, matched as substrings, leaving out
    /// the lines about sign-in and tokens. Only the last <see cref="MaxLogLines"/> are kept.
    /// </summary>
    public static IReadOnlyList<string> LogLines(string dataDir, IEnumerable<string> about)
    {
        // Terms under three characters would match too many lines. With no term left, no line is
        // kept.
        var terms = about.Where(t => t is not null && t.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var kept = new Queue<string>();
        // The rotated file is read first, so the queue holds lines oldest to newest and drops from
        // the oldest.
        foreach (var file in new[] { "app.log.1", "app.log" })
            foreach (var line in Read(Path.Combine(dataDir, file)))
                if (terms.Any(t => line.Contains(t, StringComparison.OrdinalIgnoreCase)) && !Auth.IsMatch(line))
                {
                    kept.Enqueue(line);
                    if (kept.Count > MaxLogLines) kept.Dequeue();
                }
        return [.. kept];
    }

    /// <summary>
    /// A warm compile's failure record, its last lines: the whole failure is nothing without
    /// them, and a full log can be hundreds of kilobytes where its end is what matters.
    /// The stamp is the file's own. An unreadable record comes back empty, with no stamp.
    /// </summary>
    public static (DateTime Written, IReadOnlyList<string> Lines) TailLines(string path)
    {
        try
        {
            // Opened with read, write and delete sharing so a record still open for writing
            // elsewhere, or being deleted, can be read.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Taken from the open handle, so the stamp belongs to the file that is read even if
            // the path is replaced meanwhile.
            var written = File.GetLastWriteTimeUtc(f.SafeFileHandle);
            var buf = new byte[(int)Math.Min(f.Length, MaxWarmBytes)];
            // Seeking back by the buffer's length leaves start at 0 only when the whole file fits.
            // A 30 KiB record gives start 20480, and the first line read from there is cut.
            var start = f.Seek(-buf.Length, SeekOrigin.End);
            f.ReadExactly(buf);
            // Partial lines at either end of the read are dropped.
            var from = start == 0 ? 0 : Array.IndexOf(buf, (byte)'\n') + 1;
            // A last line without its newline may still be being written, so it is left out too.
            // Cutting only after a newline byte also keeps decoding from starting inside a
            // multi-byte UTF-8 character, since that byte never occurs within one.
            var to = Array.LastIndexOf(buf, (byte)'\n') + 1;
            // An empty file, or a read with no whole line in it, yields no lines but keeps the
            // stamp.
            if (to <= from) return (written, Array.Empty<string>());
            // Lines about sign-in are dropped before the count is taken.
            var tail = Encoding.UTF8.GetString(buf, from, to - from)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(l => !Auth.IsMatch(l)).TakeLast(MaxWarmLines);
            return (written, [.. tail]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (default, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Matched case-insensitively anywhere in a line, so a line is dropped even where the word is
    /// part of a longer one.
    /// </summary>
    static readonly Regex Auth = new(@"token|patreon|account|device[ _]?id|refresh|secret|password|sign(?:ed)?[ -]?in", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static IEnumerable<string> Read(string path)
    {
        string text;
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(f);
            text = r.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or locked file gives no lines rather than failing the report.
            return Array.Empty<string>();
        }
        // TrimEntries also takes the carriage return off CRLF lines, and blank lines are dropped.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The request body: the message and the report as JSON, escaped only where JSON requires it,
    /// so the text that arrives reads as the user was shown it.
    /// </summary>
    public static byte[] Body(string message, string report)
    {
        return JsonSerializer.SerializeToUtf8Bytes(new { message, report }, Json);
    }

    /// <summary>Sent. The id the person can be written back on, or the sentence to show.</summary>
    public static async Task<(string? Id, string? Error)> SendAsync(string message, string report,
        CancellationToken ct = default)
    {
        JsonElement id = default;
        try
        {
            using var content = new ByteArrayContent(Body(message, report));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var r = await Http.Value.PostAsync(
                new Uri(RouteFailover.Default.Primary, "v1/problems"), content, ct);
            // Only a 200 carrying a JSON id of eight lowercase hex digits counts as sent. A body
            // that isn't JSON, or an id that isn't a string, throws and ends in the generic
            // sentence.
            if (r.StatusCode == HttpStatusCode.OK
                && JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct)).RootElement
                    .TryGetProperty("id", out id)
                && id.GetString() is { } i && Id.IsMatch(i))
                return (i, null);
            return (null, r.StatusCode switch
            {
                HttpStatusCode.NotFound or HttpStatusCode.NotImplemented => "Problem reports aren't open yet.",
                HttpStatusCode.RequestEntityTooLarge => "The report is too long. Leave the log lines out and try again.",
                HttpStatusCode.TooManyRequests => "Too many reports today. Try again tomorrow.",
                HttpStatusCode.BadRequest => "The server didn't take this report.",
                _ => "Not sent. Try again later.",
            });
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A cancellation by the caller is not turned into a sentence; it propagates.
            return (null, "Not sent. Try again later.");
        }
    }

    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Regex Id = new("^[0-9a-f]{8}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Created on first send. The handler is not disposed with the client, since it is the shared
    /// RouteFailover.Default.
    /// </summary>
    static readonly Lazy<HttpClient> Http = new(() =>
        new HttpClient(RouteFailover.Default, false) { Timeout = TimeSpan.FromSeconds(30) });

    /// <summary>
    /// The two ways a machine can be named in a report, masked: the Windows profile path with the
    /// name in it, which the precise pattern already covers before the bare name can reach it, and
    /// the machine name itself, which reaches nothing else.
    /// </summary>
    public sealed class Masker(string? profile, string? user, string? machine)
    {
        readonly (Regex Precise, Regex Loose) pc = AppLog.Maskers([profile], user);
        /// <summary>
        /// Names of four characters or more are masked anywhere. Shorter ones are masked only where
        /// no letter, digit or underscore touches them, so a short name doesn't mask pieces of
        /// ordinary words.
        /// </summary>
        readonly Regex? machine = machine is not { Length: > 0 } m ? null
            : m.Length >= 4
                ? new(Regex.Escape(m), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                : new Regex(@"(?<![\p{L}\p{N}_])" + Regex.Escape(m) + @"(?![\p{L}\p{N}_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public string Mask(string s)
        {
            // Addresses and tokens go first, then the profile path as a whole, then the machine
            // name, and the bare user name last.
            s = AppLog.Mask(Token.Replace(Email.Replace(s, "<email>"), "<token>"), pc.Precise);
            if (machine != null) s = machine.Replace(s, "<pc>");
            return AppLog.Mask(s, null, pc.Loose);
        }

        // A connect error carries the url, and the url carries the device token; a user's address
        // follows its own form. Neither is what to ask for when a sentence wants masking.
        static readonly Regex Token = new(@"\bv\d\.(?:local|public)\.[A-Za-z0-9_\-.]+|\bBearer\s+\S+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Email = new(@"(?:""[^""\r\n]*""|[^\s""'<>()\[\],;]+)@[^\s""'<>(),;]+", RegexOptions.CultureInvariant);

        /// <summary>The engine's own host and account: the default a running copy masks with.</summary>
        public static Masker ThisPc { get; } = new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName, Environment.MachineName);
    }
}
