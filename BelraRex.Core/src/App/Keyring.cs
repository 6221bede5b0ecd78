namespace BelraRex.Core.App;

/// <summary>How a keyring read resolved.</summary>
public enum KeyringState {
    /// <summary>The entry's bytes came back.</summary>
    Decrypted,
    /// <summary>The keyring didn't answer this time; keep both ends and try next launch.</summary>
    Deferred,
    /// <summary>The item can't be read; only a new sign-in replaces it.</summary>
    Unreadable,
}

public interface IKeyring {
    /// <summary>
    /// Whether <see cref="StoreAsync"/> puts anything somewhere it can be read back from.
    /// </summary>
    bool TakesNew => true;
    Task<bool> StoreAsync(string label, IReadOnlyDictionary<string, string> attributes,
                                 byte[] secret, CancellationToken ct);
    Task<KeyringRead> ReadAsync(IReadOnlyDictionary<string, string> attributes, CancellationToken ct);
    Task<bool> DeleteAsync(IReadOnlyDictionary<string, string> attributes, CancellationToken ct);
}

/// <summary>A keyring read: how it resolved and, when there is one, the secret.</summary>
public readonly record struct KeyringRead(KeyringState State, byte[]? Secret = null);

/// <summary>The system keyring is locked or not running.</summary>
public sealed class KeyringUnavailableException() : Exception("The system keyring is locked or not running.");

/// <summary>The keyring's item was found but can't be read.</summary>
public sealed class KeyringItemUnreadableException() : Exception("The system keyring's item can't be read.");

/// <summary>
/// State for one JSON model's token file:
/// <see cref="TokenFile{T}.Peek"/> reads it, <see cref="TokenFile{T}.SaveAsync"/> writes it,
/// <see cref="TokenFile{T}.DeleteAsync"/> removes it, so the three can't disagree about where it is.
/// </summary>
public sealed class TokenFile<T> where T : class {
    readonly string path;
    /// <summary>Serializes <see cref="SaveAsync"/> and <see cref="DeleteAsync"/>.</summary>
    readonly SemaphoreSlim gate = new(1, 1);

    public TokenFile(string path, string label, IKeyring? keyring = null, IProgress<string>? log = null) =>
        (this.path, Label, Keyring, Log) = (path, label, keyring, log);

    public string Label { get; }
    public IKeyring? Keyring { get; }
    public IProgress<string>? Log { get; }

    /// <summary>
    /// Keyring-held records are the same when they point at the same item; file-held ones when their
    /// values are equal.
    /// </summary>
    internal static bool Same(Kept a, Kept b) =>
        a.KeyringId is not null || b.KeyringId is not null
            ? a.KeyringId == b.KeyringId
            : Equals(a.Value, b.Value);

    /// <summary>
    /// Every record returned here is file-held, and refused is always null.
    /// </summary>
    public Kept? Peek(out string? refused) {
        refused = null;
        if (Dpapi.Load<T>(path) is not { } model) return null;
        return new(model, null);
    }

    /// <summary>
    /// The value is already decoded, so no keyring is consulted.
    /// </summary>
    public Task<T> ReadAsync(Kept kept, CancellationToken ct) => Task.FromResult(kept.Value);

    /// <summary>
    /// There is nothing to sweep for file-held tokens.
    /// </summary>
    public Task SweepAsync() => Task.CompletedTask;

    /// <summary>
    /// Writes over whatever's there. <paramref name="commit"/> runs inside the gate, for a caller
    /// that keeps an in-memory copy of this file in step with it.
    /// </summary>
    public async Task<(Kept Kept, bool FellBack)> SaveAsync(T value, CancellationToken ct = default,
                                       Action<Kept, bool>? commit = null) {
        // commit always receives false here, and the returned FellBack is always false.
        await gate.WaitAsync(ct);
        try {
            Dpapi.Save(path, value);
            var kept = new Kept(value, null);
            commit?.Invoke(kept, false);
            return (kept, false);
        } finally { gate.Release(); }
    }

    public async Task DeleteAsync(Kept? kept) {
        // The wait isn't cancellable, so a delete always completes. Without kept, the file is
        // deleted unconditionally.
        await gate.WaitAsync();
        try {
            if (kept is not null && Peek(out _) is { } now && !Same(now, kept))
                return; // the file changed since; not ours to delete
            File.Delete(path);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// One decoded token file and, when the secret is keyring-held, which keyring item holds it.
    /// </summary>
    public sealed record Kept(T Value, string? KeyringId);
}
