namespace BelraRex.Core.Games;

/// <summary>EA's games, as far as other sources need them: a value of the Windows registry.</summary>
public static class EaSource
{
    /// <summary>
    /// A string value of the Windows registry, named as its full key and then the value's name
    /// (<c>HKEY_LOCAL_MACHINE\Software\…\DisplayName</c>); null when it isn't there, isn't a string,
    /// or off Windows, where there is no registry.
    /// </summary>
    public static string? ReadRegistry(string keyAndValue)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var cut = keyAndValue.LastIndexOf('\\');
        if (cut <= 0) return null;
        try { return Microsoft.Win32.Registry.GetValue(keyAndValue[..cut], keyAndValue[(cut + 1)..], null) as string; }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }
}
