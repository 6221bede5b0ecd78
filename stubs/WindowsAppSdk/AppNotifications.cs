// Stands in for Microsoft.Windows.AppNotifications and .Builder of the Windows App SDK (toasts),
// which can't be had off Windows. Only the members the UI's Platform/ files call; off Windows the
// UI never reaches them, and each one says so if it is reached.
namespace Microsoft.Windows.AppNotifications
{
    public sealed class AppNotificationManager
    {
        public static AppNotificationManager Default { get; } = new();

        public event EventHandler<AppNotificationActivatedEventArgs>? NotificationInvoked;

        public void Register() => throw WindowsAppSdk.Missing();
        public void UnregisterAll() => throw WindowsAppSdk.Missing();
        public void Show(AppNotification notification) => throw WindowsAppSdk.Missing();
    }

    public sealed class AppNotification
    {
        public string Payload { get; init; } = "";
        public DateTimeOffset Expiration { get; set; }
    }

    public sealed class AppNotificationActivatedEventArgs
    {
        public IDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();
    }
}

namespace Microsoft.Windows.AppNotifications.Builder
{
    using System.Security;
    using System.Text;

    /// <summary>Builds the toast XML the real builder builds, so a payload can still be read.</summary>
    public sealed class AppNotificationBuilder
    {
        private readonly List<string> args = [], texts = [], buttons = [];

        public AppNotificationBuilder AddArgument(string key, string value) { args.Add($"{key}={value}"); return this; }
        public AppNotificationBuilder AddText(string text) { texts.Add(text); return this; }
        public AppNotificationBuilder AddButton(AppNotificationButton button) { buttons.Add(button.Xml); return this; }

        public AppNotification BuildNotification()
        {
            var xml = new StringBuilder($"<toast launch=\"{SecurityElement.Escape(string.Join(";", args))}\"><visual><binding template=\"ToastGeneric\">");
            foreach (var t in texts) xml.Append($"<text>{SecurityElement.Escape(t)}</text>");
            xml.Append("</binding></visual>");
            if (buttons.Count > 0) xml.Append("<actions>").Append(string.Concat(buttons)).Append("</actions>");
            return new AppNotification { Payload = xml.Append("</toast>").ToString() };
        }
    }

    public sealed class AppNotificationButton(string content)
    {
        private readonly List<string> args = [];

        public AppNotificationButton AddArgument(string key, string value) { args.Add($"{key}={value}"); return this; }

        internal string Xml => $"<action content=\"{SecurityElement.Escape(content)}\" arguments=\"{SecurityElement.Escape(string.Join(";", args))}\"/>";
    }
}

namespace Microsoft.Windows
{
    internal static class WindowsAppSdk
    {
        public static PlatformNotSupportedException Missing() => new("The Windows App SDK is only on Windows");
    }
}
