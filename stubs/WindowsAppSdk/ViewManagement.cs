// Stands in for Windows.UI.ViewManagement.UISettings (WinRT), which can't be had off Windows.
// Constructing it throws TypeLoadException, the failure Platform/TextScale.cs already expects
// when UISettings is unavailable.
namespace Windows.UI.ViewManagement;

public sealed class UISettings
{
    public UISettings() => throw new TypeLoadException("UISettings is only on Windows");

    public double TextScaleFactor => 1.0;

    public event Action<UISettings, object>? TextScaleFactorChanged;
}
