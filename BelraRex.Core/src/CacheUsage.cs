namespace BelraRex.Core;

/// <summary>What the driver's shader cache takes on disk now.</summary>
public sealed record CacheUsage(long BytesOnDisk);

/// <summary>The driver's shader cache limit; <see cref="Bytes"/> is <c>null</c> where there is none.</summary>
public sealed record CacheLimit(long? Bytes);
