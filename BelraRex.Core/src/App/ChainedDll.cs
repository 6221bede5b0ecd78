namespace BelraRex.Core.App;

/// <summary>
/// A dll the launcher runs that it did not put there, and the hash of it.
/// </summary>
/// <param name="Name">The file name as the chain has it.</param>
/// <param name="Sha256">What it hashes to. Empty where the file is not there to hash.</param>
public sealed record ChainedDll(string Name, string Sha256);
