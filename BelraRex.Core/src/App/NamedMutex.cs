/*
 * Named mutexes: Open creates or opens one without owning it, and Held reports whether any process
 * has one by that name.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>
/// Opens and probes named mutexes.
/// </summary>
internal static class NamedMutex
{
    internal static Mutex Open(string name) => new(false, name);

    internal static bool Held(string name)
    {
        if (!Mutex.TryOpenExisting(name, out var m)) return false;
        // The probe handle is released right away, so checking never keeps the mutex alive.
        m.Dispose();
        return true;
    }

    internal static string? Unsafe(string? root = null) => null;
}
