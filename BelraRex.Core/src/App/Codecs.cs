using CUE4Parse.Compression;

namespace BelraRex.Core.App;

/// <summary>
/// The native codecs some game archives need and no managed code has: Oodle, loaded through CUE4Parse
/// from the program's folder. Readers call <see cref="Load"/> before their first Oodle block and
/// report the game unreadable when it throws.
/// </summary>
public static class Codecs
{
    private static readonly object gate = new();

    /// <summary>
    /// Loads Oodle once. Throws <see cref="IOException"/> when the library isn't there or doesn't
    /// load; with <paramref name="download"/> a missing library would be fetched first, but nothing
    /// serves it, so it never is.
    /// </summary>
    public static void Load(bool download)
    {
        lock (gate)
        {
            if (OodleHelper.Instance != null) return;
            var path = Path.Combine(AppContext.BaseDirectory, OodleHelper.OodleFileName);
            if (!File.Exists(path))
                throw new FileNotFoundException("the Oodle codec isn't installed", path);
            if (!OodleHelper.Initialize(path))
                throw new IOException("the Oodle codec doesn't load");
        }
    }
}
