/*
 * Masks each reported line and queues it on a bounded channel, which one background task drains
 * into the log under the data folder through AppendLog. Start reads the last lifecycle line left
 * in app.log or app.log.1 before writing its own started line, so a start with no exit after it
 * shows as an unexpected end. FlushAsync writes the exiting line once, completes the channel and
 * waits a bounded time for the writer.
 */
using System.Text;
using System.Threading.Channels;
using System.Text.RegularExpressions;

namespace BelraRex.Core.App;

// one plain-text feed for support questions; the profile path and the account name are masked before a line is queued
public sealed class AppLog : IProgress<string>
{
    public const string FileName = "app.log";

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, handed to every AppendLog call as its size limit.
    /// </summary>
    public const long MaxBytes = 1 << 20;

    private readonly string _dataDir;

    private readonly string _file;

    private readonly Task _writer;

    private readonly Regex? _profile;

    private readonly Regex? _user;

    /// <summary>
    /// Set to 1 by Start; the exchange in FlushAsync resets it, so the exiting line is written at
    /// most once.
    /// </summary>
    private int _started;

    /// <summary>
    /// LastLifecycle searches for the same texts, so changing either one stops lines in an older
    /// log from being recognised.
    /// </summary>
    private const string StartMark = " started (pid ",

    ExitMark = " exiting (pid ";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // word boundaries for Cyrillic too, or it never lands on a bilingual install
    private const string Word = @"[\p{L}\p{N}_]";

    public string ExitReason { get; set; } = "exit";

    public AppLog(string dataDir, string file = FileName, long maxBytes = MaxBytes, string? profile = null, string? user = null)
    {
        _dataDir = dataDir;
        _file = file;

        (_profile, _user) = Maskers([profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)], user ?? Environment.UserName);

        _writer = Task.Run(async () =>
        {
            // ReadAllAsync ends only once the channel is completed and drained, which is what
            // FlushAsync waits for.
            await foreach (var line in _lines.Reader.ReadAllAsync())
                dataDir.AppendLog(file, line, maxBytes);
        });
    }

    /// <summary>
    /// Each spelling is split on either slash and rejoined with [\\/]+, so mixed or doubled
    /// separators still match. One not starting with / needs two parts (C:\Users\abc gives C:,
    /// Users, abc). One starting with / may have a single part and gains an optional drive letter
    /// or slash prefix.
    /// </summary>
    internal static (Regex? Profile, Regex? User) Maskers(IEnumerable<string?> profiles, string user)
    {
        // the profile in every spelling it reaches the log with: long, 8.3 short, and /home for /var/home
        var patterns = profiles.OfType<string>().SelectMany(p => new[] { p, ShortPath(p), p.StartsWith("/var/home/") ? p[4..] : null })
                               .Select(p => ((bool Absolute, string[] Parts))(p?.StartsWith('/') ?? false, (p ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)))
                               .Where(p => p.Parts.Length >= (p.Absolute ? 1 : 2))
                               .Select(p => (p.Absolute ? @"(?:(?<![\p{L}\p{N}_])[A-Za-z]:[\\/]+|[\\/])" : "") + string.Join(@"[\\/]+", p.Parts.Select(Spelled)))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToList();

        // An optional \\?\ prefix is swallowed with the match. The lookahead rejects a following
        // letter, digit, underscore, hyphen or dot-plus-word, so with C:\Users\abc the paths
        // C:\Users\abcd and C:\Users\abc.bak stay unmasked, while a sentence-ending dot still lets
        // it match.
        var profile = patterns.Count == 0 ? null : new Regex($@"(?:[\\/]{{2}}\?[\\/])?(?:{string.Join('|', patterns)})(?![\p{{L}}\p{{N}}_\-]|\.[\p{{L}}\p{{N}}_])", Options);

        // an escape right before the name (\n, \u00e9, %20) still counts as a boundary
        var account = user is { Length: >= 3 } u ? new Regex($@"(?:(?<!{Word})|(?<=\\[nrtbf]|\\u[0-9a-f]{{4}}|%[0-9a-f]{{2}})){Spelled(u)}(?!{Word})", Options) : null;

        return (profile, account);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetShortPathNameW(string longPath, StringBuilder shortPath, int size);

    private static string? ShortPath(string path)
    {
        var shortPath = new StringBuilder(1024);

        try
        {
            var length = GetShortPathNameW(path, shortPath, shortPath.Capacity);
            // A result of 1024 or more is the buffer size the call needed, and 0 means failure;
            // both give null, so no short spelling is added.
            return length > 0 && length < 1024 ? shortPath.ToString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Spelled(string s) => string.Concat(s.EnumerateRunes().Select(r => r.IsAscii && Rune.IsLetterOrDigit(r) ? r.ToString() : "(?:" + string.Join('|', new[] { r, Rune.ToUpperInvariant(r), Rune.ToLowerInvariant(r) }.Distinct().SelectMany(Encodings)) + ")"));

    // the same spelling the serializers and the escaping encoder produce, so a name with a space or quote still finds its copy
    private static IEnumerable<string> Encodings(Rune r) => [Regex.Escape(r.ToString()), string.Concat(r.ToString().Select(c => $@"\\u{(int)c:x4}")), string.Concat(System.Text.Encoding.UTF8.GetBytes(r.ToString()).Select(b => $"%{b:X2}"))];

    /// <summary>
    /// The profile is replaced first, so a user name inside a masked path has already become ~
    /// rather than being left as &lt;user&gt;.
    /// </summary>
    internal static string Mask(string line, Regex? profile, Regex? user = null) => (profile?.Replace(line, "~") ?? line) is var p && user?.Replace(p, "<user>") is { } u ? u : p;

    /// <summary>
    /// DropWrite discards new lines once 10,000 are waiting, so Report never blocks.
    /// </summary>
    private readonly Channel<string> _lines = Channel.CreateBounded<string>(new BoundedChannelOptions(10_000) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });

    public void Report(string value) => _lines.Writer.TryWrite(Mask(value, _profile, _user));

    public void Start(string where)
    {
        var ended = LastLifecycle();

        Mark($"BelraRex {AppVersion.Current}{StartMark}{Environment.ProcessId}) on {Mask(where, _profile, _user)}");

        // The slice keeps the found line up to its second space.
        if (ended is not null && ended.Contains(StartMark))
            Mark("previous run ended unexpectedly, it started at " + ended[..ended.IndexOf(' ', ended.IndexOf(' ') + 1)]);

        _started = 1;

        AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushAsync(TimeSpan.FromSeconds(1)).Wait();
    }

    private void Mark(string line) => _lines.Writer.TryWrite(line);

    // app.log, then app.log.1: the later lifecycle line wins, so a started note nobody ended shows
    private string? LastLifecycle()
    {
        foreach (var name in new[] { _file, _file + ".1" })
        {
            try
            {
                var path = Path.Combine(_dataDir, name);
                if (!File.Exists(path)) continue;

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);

                string? found = null;
                while (reader.ReadLine() is { } line)
                    if (line.Contains(StartMark) || line.Contains(ExitMark))
                        found = line;

                if (found is not null) return found;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        return null;
    }

    // runs on the way out; the bounded wait never holds a shutdown hostage
    public Task FlushAsync(TimeSpan wait)
    {
        lock (_lines)
        {
            if (Interlocked.Exchange(ref _started, 0) == 1) Mark($"BelraRex{ExitMark}{Environment.ProcessId}): {ExitReason}");

            _lines.Writer.TryComplete();
        }

        // ContinueWith swallows the timeout or a writer fault, so the Wait in the process exit
        // handler returns instead of throwing.
        return _writer.WaitAsync(wait).ContinueWith(static _ => { }, TaskScheduler.Default);
    }
}
