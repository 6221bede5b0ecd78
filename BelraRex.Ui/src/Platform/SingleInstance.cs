/*
 * Decides at startup whether this process runs or hands its activation to a running instance, and
 * later feeds activations to the app. On Windows the AppLifecycle key picks the running instance,
 * while elsewhere the folder mutex does and a Unix socket carries the second process's arguments.
 * Activations from both paths go through Deliver, which queues them until Listen installs the
 * handler and replays the queue. RedirectedToRunning must run first, since it sets up the mutex,
 * the Activated handler or the socket listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using WinRT;
using BelraRex.Ui.Models;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;

namespace BelraRex.Ui.Platform;

// One instance per app folder: a second process hands its activation to the running one
// and leaves. A local mutex per folder tells whether this process holds the folder.
static class SingleInstance
{
    /// <summary>
    /// Toast is set for notification activations and null otherwise, and Listen picks the callback
    /// by that alone.
    /// </summary>
    private sealed record Redirect(IDictionary<string, string>? Toast, string Line);

    /// <summary>
    /// Set only when this process created and owns the folder mutex, and kept for the process's
    /// life.
    /// </summary>
    private static Mutex? folder;

    /// <summary>
    /// Null until Listen, and read or written only under the lock on early.
    /// </summary>
    private static Action<Redirect>? handle;

    // Activations that arrive before Listen is called are kept here until then.
    private static readonly List<Redirect> early = [];

    public static bool Held => folder != null;

    // Yields whether a running instance answered so the caller can hand over and leave.
    public static bool RedirectedToRunning(InstanceIdentity identity, bool toastStart)
    {
        if (!OperatingSystem.IsWindows()) return RedirectedOverSocket(identity);
        ComWrappersSupport.InitializeComWrappers();
        // The first process to register the key becomes the owner, and IsCurrent tells whether
        // that is this one.
        var found = AppInstance.FindOrRegisterForKey(identity.Key);
        if (found.IsCurrent)
        {
            AppInstance.GetCurrent().Activated += (_, a) =>
            {
                // Toast arguments are copied into a new dictionary, and a non-launch activation
                // gives an empty line.
                var r = a.Kind == ExtendedActivationKind.AppNotification
                    ? new Redirect(new Dictionary<string, string>(((AppNotificationActivatedEventArgs)a.Data).Arguments), "")
                    : new Redirect(null, (a.Data as Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs)?.Arguments ?? "");
                Deliver(r);
            };

            // On this path the mutex only records folder ownership, so when another process holds
            // it, Held stays false.
            var mutex = new Mutex(true, "Local\\BelraRex.Folder." + identity.Folder, out var own);
            if (own) folder = mutex; else mutex.Dispose();

            return false;
        }

        // Lets the running process take the foreground when ToFront calls SetForegroundWindow.
        AllowSetForegroundWindow(found.ProcessId);
        if (toastStart) AppNotificationManager.Default.Register();
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        using var done = new ManualResetEvent(false);

        // The redirect runs on the thread pool while this thread waits, and finally signals even
        // if the redirect throws.
        _ = Task.Run(async () =>
        {
            try { await found.RedirectActivationToAsync(activation!); }
            finally { done.Set(); }
        });

        // Returns true after at most 30 seconds, even on a timeout or a failed redirect, so the
        // caller leaves anyway.
        done.WaitOne(TimeSpan.FromSeconds(30));
        return true;
    }

    // Off Windows: the folder's mutex tells who runs; a second process sends its arguments over
    // the folder's socket and leaves, the first hears them as a launch.
    private static bool RedirectedOverSocket(InstanceIdentity identity)
    {
        // An empty or unset XDG_RUNTIME_DIR falls back to the temp directory.
        var socket = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } run ? run : Path.GetTempPath(),
            "BelraRex." + identity.Folder + ".sock");
        var mutex = new Mutex(true, "Local\\BelraRex.Folder." + identity.Folder, out var own);
        if (own)
        {
            folder = mutex;
            // A socket file left by an earlier run would make Bind fail.
            File.Delete(socket);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(socket));
            listener.Listen();
            // A background thread, so it does not keep the process alive; it serves one client at
            // a time.
            new Thread(() =>
            {
                while (true)
                {
                    using var client = listener.Accept();
                    // ReadToEnd returns once the sender closes its socket, so each connection is
                    // one line.
                    using var reader = new StreamReader(new NetworkStream(client));
                    Deliver(new Redirect(null, reader.ReadToEnd()));
                }
            }) { IsBackground = true, Name = "SingleInstance" }.Start();
            return false;
        }
        mutex.Dispose();
        // Skips the program path and joins the rest with single spaces, so [app, a, b] gives "a
        // b".
        var line = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
        // The running instance may still be opening its socket: up to ten tries, 200 ms apart.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var sender = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                sender.Connect(new UnixDomainSocketEndPoint(socket));
                sender.Send(System.Text.Encoding.UTF8.GetBytes(line));
                return true;
            }
            catch (SocketException) when (attempt < 10) { Thread.Sleep(200); }
            catch (SocketException) { return true; }
        }
    }

    /// <summary>
    /// The handler runs outside the lock, on whichever thread delivered, including the socket
    /// thread.
    /// </summary>
    private static void Deliver(Redirect r)
    {
        Action<Redirect>? h;
        lock (early)
        {
            h = handle;
            if (h == null) early.Add(r);
        }
        h?.Invoke(r);
    }

    // The notification that launched this process, if any.
    public static IDictionary<string, string>? LaunchToast()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var a = AppInstance.GetCurrent().GetActivatedEventArgs();
        return a != null && a.Kind == ExtendedActivationKind.AppNotification
            ? ((AppNotificationActivatedEventArgs)a.Data).Arguments : null;
    }

    public static void Listen(Action<string> launched, Action<IDictionary<string, string>> toast)
    {
        List<Redirect> pending;
        lock (early)
        {
            handle = r =>
            {
                if (r.Toast != null) toast(r.Toast); else launched(r.Line);
            };
            pending = [.. early];
            early.Clear();
        }

        // Runs outside the lock, so a new activation may reach the handler before queued ones
        // finish.
        foreach (var r in pending) handle(r);
    }

    public static void ToFront(Window window)
    {
        if (!OperatingSystem.IsWindows()) { window.Activate(); return; }
        var handle = window.TryGetPlatformHandle()?.Handle;
        // Without a platform handle nothing happens.
        if (handle is { } hwnd) SetForegroundWindow(hwnd);
    }

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint pid);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
}
