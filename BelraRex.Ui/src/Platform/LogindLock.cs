/*
 * Talks to logind on the D-Bus system bus with hand-built Tmds.DBus.Protocol messages.
 * ConnectAsync is the only way to get one: it reads the longest delay logind allows, subscribes to
 * the two Prepare signals, and returns null if the OS isn't Linux or any of those calls fails.
 * TakeAsync asks for a delay inhibitor and returns the file handle logind sends, and the hold
 * lasts until that handle is disposed. Dispose only drops the signal subscriptions.
 */
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;
using BelraRex.Ui.Models;

namespace BelraRex.Ui.Platform;

/// <summary>
/// systemd-logind on the system bus: a delay inhibitor that holds shutdown and sleep back while a compile
/// stops, and the PrepareForShutdown / PrepareForSleep signals that say when.
/// </summary>
internal sealed class LogindLock : IShutdownLock, IDisposable
{
    private const string Service = "org.freedesktop.login1", ObjectPath = "/org/freedesktop/login1", Manager = "org.freedesktop.login1.Manager";

    private readonly DBusConnection bus = DBusConnection.System;
    private readonly List<IDisposable> watches = [];

    public event Action<bool>? PrepareForShutdown;
    public event Action<bool>? PrepareForSleep;

    /// <summary>
    /// Set once in ConnectAsync from logind's value, which comes in microseconds.
    /// </summary>
    public TimeSpan MaxDelay { get; private set; }

    private LogindLock() { }

    /// <summary>Logind's lock, or null where there is no system bus or no logind to ask.</summary>
    public static async Task<LogindLock?> ConnectAsync()
    {
        if (!OperatingSystem.IsLinux()) return null;
        var logind = new LogindLock();
        try
        {
            // The delay is read first. A failure here or in either watch lands in the catch, whose
            // Dispose undoes any watch already added.
            logind.MaxDelay = TimeSpan.FromMicroseconds(await logind.DelayAsync());
            logind.watches.Add(await logind.WatchAsync("PrepareForShutdown", start => logind.PrepareForShutdown?.Invoke(start)));
            logind.watches.Add(await logind.WatchAsync("PrepareForSleep", start => logind.PrepareForSleep?.Invoke(start)));
            return logind;
        }
        catch (DBusExceptionBase)
        {
            logind.Dispose();
            return null;
        }
    }

    /// <summary>The delay lock is a file descriptor: logind lets the system go on once it is closed.</summary>
    public async Task<IDisposable?> TakeAsync(string why)
    {
        try
        {
            // The reply body is the file descriptor. A D-Bus error gives null, and the caller goes
            // on without a hold.
            return await bus.CallMethodAsync(Message(), (m, _) => m.GetBodyReader().ReadHandle<SafeFileHandle>());
        }
        catch (DBusExceptionBase) { return null; }

        MessageBuffer Message()
        {
            using var writer = bus.GetMessageWriter();
            // Inhibit takes what, who, why and mode: "shutdown:sleep" covers both, and "delay"
            // asks for time to finish rather than blocking outright.
            writer.WriteMethodCallHeader(destination: Service, path: ObjectPath, @interface: Manager, signature: "ssss", member: "Inhibit");
            writer.WriteString("shutdown:sleep");
            writer.WriteString("BelraRex");
            writer.WriteString(why);
            writer.WriteString("delay");
            return writer.CreateMessage();
        }
    }

    // InhibitDelayMaxUSec, a variant holding microseconds.
    private Task<ulong> DelayAsync()
    {
        return bus.CallMethodAsync(Message(), (m, _) =>
        {
            var reader = m.GetBodyReader();
            // Properties.Get answers with a variant, so its signature is read before the UInt64
            // inside it.
            reader.ReadSignature();
            return reader.ReadUInt64();
        });

        MessageBuffer Message()
        {
            using var writer = bus.GetMessageWriter();
            writer.WriteMethodCallHeader(destination: Service, path: ObjectPath, @interface: "org.freedesktop.DBus.Properties", signature: "ss", member: "Get");
            writer.WriteString(Manager);
            writer.WriteString("InhibitDelayMaxUSec");
            return writer.CreateMessage();
        }
    }

    /// <summary>
    /// Each signal carries one bool, which is passed on as it is, and a missing value is dropped.
    /// Because the captured context isn't used, handlers may run on a thread other than the UI
    /// thread.
    /// </summary>
    private async Task<IDisposable> WatchAsync(string signal, Action<bool> raise) => await bus.AddMatchAsync(
        new MatchRule { Type = MessageType.Signal, Sender = Service, Path = ObjectPath, Interface = Manager, Member = signal },
        (m, _) => m.GetBodyReader().ReadBool(),
        n => { if (n.HasValue) raise(n.Value); },
        emitOnCapturedContext: false);

    public void Dispose()
    {
        foreach (var watch in watches) watch.Dispose();
        watches.Clear();
    }
}
