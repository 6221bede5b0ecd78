namespace BelraRex.Tests;

/// <summary>
/// A made-up home and data folder for one test: HOME and BELRAREX_DATA_DIR point into a new
/// temporary folder until disposed, so no test touches the real ones.
/// </summary>
public sealed class TempHome : IDisposable
{
    private readonly string? home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? data = Environment.GetEnvironmentVariable("BELRAREX_DATA_DIR");

    public string Root { get; } = System.IO.Directory.CreateTempSubdirectory("belrarex-test-").FullName;
    public string Home => System.IO.Path.Combine(Root, "home");
    public string Data => System.IO.Path.Combine(Root, "data");

    public TempHome()
    {
        System.IO.Directory.CreateDirectory(Home);
        System.IO.Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("BELRAREX_DATA_DIR", Data);
    }

    /// <summary>Writes a file under the made-up home, making its folders; returns its full path.</summary>
    public string Write(string relative, string text)
    {
        var path = System.IO.Path.Combine(Home, relative);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("BELRAREX_DATA_DIR", data);
        try { System.IO.Directory.Delete(Root, true); } catch (System.IO.IOException) { }
    }
}
