/*
 * Pairs a value of any type with its Provenance, compared by value.
 */
namespace BelraRex.Core.Planning;

public readonly record struct Resolved<T>(T Value, Provenance Provenance);
