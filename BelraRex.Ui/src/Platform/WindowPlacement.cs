using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using BelraRex.Core.App;

namespace BelraRex.Ui.Platform;

// Saves and restores the window's placement through the Win32 placement calls.
static class WindowPlacement
{
    private const int SwHide = 0;

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetClientRect")] private static extern bool GetClientRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")] private static extern bool GetWindowPlacement(nint hwnd, ref Placement wp);
    [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")] private static extern bool SetWindowPlacement(nint hwnd, ref Placement wp);

    // Restores the placement and returns the device independent size of the client area,
    // null if that failed. When the dpi changes with the move, the placement is set once more.
    public static (double Width, double Height)? Restore(nint hwnd, WindowBounds saved)
    {
        // The struct length must be set. SW_HIDE applies the saved rect without showing the
        // window.
        var placement = new Placement
        {
            Length = Marshal.SizeOf<Placement>(),
            ShowCmd = SwHide,
            Normal = new NativeRect(saved.Left, saved.Top, saved.Left + saved.Width, saved.Top + saved.Height)
        };

        var dpi = GetDpiForWindow(hwnd);
        if (!SetWindowPlacement(hwnd, ref placement)) return null;
        // When the rect lands on a monitor with another dpi, the window gets rescaled. Setting the
        // same placement again puts it back at the saved size.
        if (GetDpiForWindow(hwnd) != dpi) SetWindowPlacement(hwnd, ref placement);

        GetClientRect(hwnd, out var client);
        // The client rect starts at 0,0, so Right and Bottom are the width and height. At 144 dpi
        // the scale is 1.5, and a width of 1200 gives 1200.5 / 1.5 ≈ 800.3.
        var scale = GetDpiForWindow(hwnd) / 96.0;
        return ((client.Right + 0.5) / scale, (client.Bottom + 0.5) / scale);
    }

    // Reads the normal rect of the window and whether it was maximized.
    public static WindowBounds? Read(nint hwnd)
    {
        // The call fails unless Length holds the struct size.
        var placement = new Placement { Length = Marshal.SizeOf<Placement>() };
        if (!GetWindowPlacement(hwnd, ref placement)) return null;
        var nr = placement.Normal;
        return new WindowBounds(nr.Left, nr.Top, nr.Right - nr.Left, nr.Bottom - nr.Top,
            Core.App.WindowBounds.WasMaximized(placement.ShowCmd, placement.Flags));
    }

    private record struct NativePoint(int X, int Y);

    private record struct NativeRect(int Left, int Top, int Right, int Bottom);

    /// <summary>
    /// The field order and types must follow the Win32 WINDOWPLACEMENT layout, which is marshalled
    /// as is.
    /// </summary>
    private struct Placement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public NativePoint Min, Max;
        public NativeRect Normal;
    }
}
