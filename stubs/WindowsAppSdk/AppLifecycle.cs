// Stands in for Microsoft.Windows.AppLifecycle of the Windows App SDK (single instance and
// activation redirection), Windows.ApplicationModel.Activation and WinRT.ComWrappersSupport,
// which can't be had off Windows. Only the members Platform/SingleInstance.cs calls; off Windows
// it takes its own path, and each member here says so if it is reached.
namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind { Launch = 0, AppNotification = 1 }

    public sealed class AppActivationArguments
    {
        public ExtendedActivationKind Kind { get; init; }
        public object? Data { get; init; }
    }

    public sealed class AppInstance
    {
        public bool IsCurrent => throw WindowsAppSdk.Missing();
        public uint ProcessId => throw WindowsAppSdk.Missing();

        public event EventHandler<AppActivationArguments>? Activated;

        public static AppInstance FindOrRegisterForKey(string key) => throw WindowsAppSdk.Missing();
        public static AppInstance GetCurrent() => throw WindowsAppSdk.Missing();
        public AppActivationArguments? GetActivatedEventArgs() => throw WindowsAppSdk.Missing();
        public Task RedirectActivationToAsync(AppActivationArguments args) => throw WindowsAppSdk.Missing();
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface ILaunchActivatedEventArgs
    {
        string Arguments { get; }
    }
}

namespace WinRT
{
    public static class ComWrappersSupport
    {
        public static void InitializeComWrappers() => throw Microsoft.Windows.WindowsAppSdk.Missing();
    }
}
