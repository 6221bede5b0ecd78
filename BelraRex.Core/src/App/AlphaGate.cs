/*
 * Gates alpha and beta builds behind a signed entitlement token, and on Windows stores small
 * secrets with the Windows data protection API. OpenAsync is the entry point: it first accepts a
 * previously stored pass, otherwise signs in or refreshes the Account, checks the fresh access
 * token and writes it to FileName in the data directory. Passed does the same check without any
 * network step. Both go through Check, which gets a verified payload from Payload and then reads
 * the "ent" array. Dpapi encrypts the stored pass on Windows, where Read decrypts it again.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NSec.Cryptography;
using BelraRex.Core.Games;
using PublicKey = NSec.Cryptography.PublicKey;

namespace BelraRex.Core.App;

/// <summary>
/// Wraps CryptProtectData and CryptUnprotectData so that data is bound to the current Windows user,
/// and adds JSON load and save helpers on top.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Extra entropy mixed into every protect call, so Unprotect succeeds only when it is given the
    /// same bytes.
    /// </summary>
    private static readonly byte[] Entropy = "BelraRex.auth.v1"u8.ToArray();
    /// <summary>
    /// Mirrors the native data blob: a byte count followed by a pointer, in that order, so it can
    /// be passed by reference to crypt32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Blob
    {
        public readonly int Size;
        public readonly nint Data;
        public Blob(int size, nint data) { Size = size; Data = data; }
    }
    /// <summary>
    /// Keeps Windows from showing any prompt, so a call that would need user interaction fails
    /// instead.
    /// </summary>
    private const int UiForbidden = 1;
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(in Blob data, string description, in Blob entropy, nint reserved,
        nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(in Blob data, nint description, in Blob entropy, nint reserved,
        nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);
    public static byte[] Protect(byte[] data) => Run(data, true);
    public static byte[] Unprotect(byte[] data) => Run(data, false);
    /// Loads our own protected file; null if it's absent or unreadable.
    public static T? Load<T>(string file) where T : class
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<T>(Unprotect(File.ReadAllBytes(file)))
                : null;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or JsonException or IOException)
        {
            return null;
        }
    }
    public static void Save<T>(string file, T value) =>
        AppStore.WriteAtomic(file, Protect(JsonSerializer.SerializeToUtf8Bytes(value)), false);
    /// <summary>
    /// Pins the input and entropy arrays so the native call gets stable pointers. It throws with
    /// the last Win32 error if the call fails.
    /// </summary>
    private static unsafe byte[] Run(byte[] data, bool protect)
    {
        fixed (byte* input = data, entropy = Entropy)
        {
            var blob = new Blob(data.Length, (nint)input);
            var ent = new Blob(Entropy.Length, (nint)entropy);
            if (!(protect
                    ? CryptProtectData(blob, null, ent, 0, 0, UiForbidden, out var o)
                    : CryptUnprotectData(blob, 0, ent, 0, 0, UiForbidden, out o)))
                throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastPInvokeError());
            // The output buffer is allocated by Windows, so it is copied into a managed array
            // before LocalFree releases it in the finally block.
            try { return new ReadOnlySpan<byte>((void*)o.Data, o.Size).ToArray(); }
            finally { LocalFree(o.Data); }
        }
    }
}

public static class AlphaGate
{
    /// <summary>
    /// Maps a key id, read from the token footer's "kid", to a base64url raw Ed25519 public key. An
    /// empty map makes OpenAsync refuse every sign-in.
    /// </summary>
    public readonly static IReadOnlyDictionary<string, string> TokenKeys = new Dictionary<string, string>
    {
        ["MHmPVBK8GNuvtgnI"] = "nKrxY1G2e367G5OS8_IhwqmLkj146pr-4zVzwueUy80"
    };
    public readonly static Uri StableUri = new("https://github.com/example-dev/BelraRex/releases/latest");
    public const string FileName = "alpha-pass";
    private static readonly SignatureAlgorithm Ed = SignatureAlgorithm.Ed25519;
    private static readonly byte[] Header = "v4.public."u8.ToArray();
    public const string SignIn = "Sign in with Patreon";
    public const string Waiting = "Finish the sign-in in your browser.";
    public static string Title =>
        Beta ? "Beta builds are for Patreon supporters." : "Alpha builds are for Patreon backers.";
    public static string Intro => Beta
        ? "Sign in with Patreon once. After that this beta runs offline."
        : "Sign in with Patreon once. After that this alpha runs offline.";
    public const string NotBacker = "This Patreon account isn't a backer. Alpha builds come with the backer tier.";
    public const string SupporterOnly = "Your tier includes beta builds, not alpha builds.";
    public const string NotSupporter = "This Patreon account isn't a supporter. Beta builds come with the supporter tier.";
    public static string TooOld => Beta
        ? "This beta is too old to sign in. Download the latest beta."
        : "This alpha is too old to sign in. Download the latest alpha.";
    public const string Stable = "Get the stable version";
    public const string Quit = "Quit";
    public static string Cli => Beta
        ? "This beta needs a Patreon supporter sign-in in the BelraRex app first."
        : "This alpha needs a Patreon backer sign-in in the BelraRex app first.";
    /// <summary>
    /// 16 &lt;&lt; 10 is 16384 bytes, the largest stored pass Read accepts.
    /// </summary>
    private const int MaxPass = 16 << 10;
    private static bool Beta => AppVersion.Current.Channel == "beta";
    public static bool Needed(AppVersion v) => v.Channel is "alpha" or "beta";
    public static bool Passed(string dataDir, IReadOnlyDictionary<string, string>? keys = null) =>
        Check(Read(dataDir), keys ?? TokenKeys, Beta) == null;
    /// <summary>
    /// Returns null when the token grants this build, otherwise the message to show. Example: "ent"
    /// holding only "beta" passes a beta build but gets SupporterOnly on an alpha build. A token
    /// that fails verification, or has no "ent" array, gets TooOld.
    /// </summary>
    public static string? Check(string? token, IReadOnlyDictionary<string, string> keys, bool beta = false)
    {
        var payload = Payload(token, keys);
        if (payload == null) return TooOld;
        string[] entitlements;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            entitlements = doc.RootElement.GetProperty("ent").EnumerateArray()
                .Select(e => e.GetString() ?? "").ToArray();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return TooOld;
        }
        // "alpha" and "internal" unlock both channels.
        if (entitlements.Contains("alpha") || entitlements.Contains("internal"))
            return null;
        if (beta) return entitlements.Contains("beta") ? null : NotSupporter;
        return entitlements.Contains("beta") ? SupporterOnly : NotBacker;
    }
    /// Returns null once there's a pass; "" if the user closed the window; otherwise the error to show.
    public static async Task<string?> OpenAsync(Account account, string dataDir, bool signIn,
        IReadOnlyDictionary<string, string>? keys = null)
    {
        keys ??= TokenKeys;
        // A stored pass that still verifies skips any sign-in.
        if (Check(Read(dataDir), keys, Beta) == null) return null;
        if (keys.Count == 0) return TooOld; // an alpha with no verification keys can't check anyone
        if (signIn)
        {
            // A false result with no Problem set becomes "", which callers treat as the user
            // closing the window.
            if (!await account.SignInAsync()) return account.Problem ?? "";
        }
        else if (!account.SignedIn)
        {
            return "";
        }
        else
            await account.RefreshAsync();
        // The token is checked as received, after either an interactive sign-in or a refresh.
        var token = account.AccessToken;
        if (token == null) return account.Problem ?? "";
        var bad = Check(token, keys, Beta);
        if (bad == null)
        {
            var bytes = Encoding.UTF8.GetBytes(token);
            try
            {
                // The pass is written only when it passes the check. On Windows it is encrypted
                // with Dpapi, elsewhere it is stored as plain UTF-8.
                AppStore.WriteAtomic(Path.Combine(dataDir, FileName),
                    OperatingSystem.IsWindows() ? Dpapi.Protect(bytes) : bytes, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { } // the token still passes this run; logging in fresh next time proves it for real
        }
        return bad;
    }
    /// <summary>
    /// Returns null when the file is missing, too large or unreadable, which Check then reports as
    /// TooOld.
    /// </summary>
    private static string? Read(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        try
        {
            using var file = File.Exists(path) ? GameFiles.OpenRegular(path) : null;
            if (file == null) return null;
            // Asking for one byte more than MaxPass lets an oversized file be detected. A read
            // above 16384 bytes returns null rather than a truncated token.
            var pass = new byte[MaxPass + 1];
            var read = file.ReadAtLeast(pass, pass.Length, false);
            if (read > MaxPass) return null;
            var data = pass[..read];
            // Trim drops surrounding whitespace, such as a trailing newline, before the token is
            // checked.
            return Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? Dpapi.Unprotect(data) : data).Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
    // v4.public.PAYLOAD(.FOOTER): the claims are base64url JSON, the last 64 bytes a signature
    // over PAE(header, payload, footer). An unsigned or forged token raises no error, just no unlock.
    internal static byte[]? Payload(string? token, IReadOnlyDictionary<string, string> keys)
    {
        if (token == null || !token.StartsWith("v4.public.", StringComparison.Ordinal)) return null;
        var parts = token["v4.public.".Length..].Split('.');
        // Anything other than a payload with at most one footer is rejected.
        if (parts.Length is not (1 or 2)) return null;
        try
        {
            var body = Base64Url.DecodeFromChars(parts[0]);
            var footer = parts.Length == 2 ? Base64Url.DecodeFromChars(parts[1]) : [];
            // A body shorter than the 64-byte signature can't hold one.
            if (body.Length < 64) return null;
            // With no footer the empty input fails to parse, so a token without a "kid" footer is
            // rejected.
            using var doc = JsonDocument.Parse(footer);
            var kid = doc.RootElement.GetProperty("kid").GetString();
            if (kid == null || !keys.TryGetValue(kid, out var key)) return null;
            if (!PublicKey.TryImport(Ed, Base64Url.DecodeFromChars(key), KeyBlobFormat.RawPublicKey, out var pub))
                return null;
            // A body of exactly 64 bytes leaves an empty payload, which later fails JSON parsing
            // in Check.
            var payload = body[..^64];
            // The signature covers the header, the payload and the raw footer bytes, plus an empty
            // fourth piece.
            return Ed.Verify(pub, Pae(Header, payload, footer, []), body.AsSpan()[^64..])
                ? payload
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
    /// <summary>
    /// Builds an unambiguous concatenation: a little-endian 64-bit piece count, then each piece as
    /// its 64-bit length followed by its bytes. Example: the 10-byte header, a 3-byte payload, a
    /// 2-byte footer and an empty piece come to 8 + 18 + 11 + 10 + 8 = 55 bytes.
    /// </summary>
    internal static byte[] Pae(params byte[][] pieces)
    {
        var b = new byte[8 + pieces.Sum(p => 8 + p.Length)];
        BinaryPrimitives.WriteUInt64LittleEndian(b, (ulong)pieces.Length);
        var at = 8;
        foreach (var p in pieces)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(at), (ulong)p.Length);
            p.CopyTo(b, at + 8);
            at += 8 + p.Length;
        }
        return b;
    }
}
