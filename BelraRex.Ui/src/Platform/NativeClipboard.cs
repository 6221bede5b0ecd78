/*
 * Puts an image, text or both on the Windows clipboard in one open-and-empty pass, so all formats
 * belong to the same clipboard content. TrySet first encodes each payload to bytes (PNG under a
 * registered format, a DIB from Dib, null-terminated UTF-16 text), then opens the clipboard with
 * retries, empties it and hands each array over as a moveable global memory block, using the
 * user32 and kernel32 imports declared at the end.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BelraRex.Ui.Platform;

/// <summary>The native clipboard, written through user32 directly.</summary>
static class NativeClipboard {
    /// <summary>
    /// Standard clipboard ids CF_DIB and CF_UNICODETEXT, and the GMEM_MOVEABLE flag that
    /// SetClipboardData requires for the memory it takes.
    /// </summary>
    const uint CfDib = 8, CfUnicodeText = 13, GmemMoveable = 2;

    /// <summary>True once every format is set; throws when the clipboard stays busy. False off
    /// Windows, where Avalonia's clipboard is used.</summary>
    public static bool TrySet(TopLevel owner, Bitmap? image, string? text) {
        if (!OperatingSystem.IsWindows()) return false;
        // All payloads are encoded before the clipboard is opened, so it is held only for the copy
        // loop.
        var formats = new List<(uint, byte[])>();
        if (image is not null) {
            using var png = new MemoryStream();
            image.Save(png, PngBitmapEncoderOptions.Default);
            formats.Add((RegisterClipboardFormatW("PNG"), png.ToArray()));
            formats.Add((CfDib, Dib(image)));
        }
        // CF_UNICODETEXT expects a terminating null, so one UTF-16 zero char is appended: "ab"
        // becomes 6 bytes.
        if (text is not null) formats.Add((CfUnicodeText, Encoding.Unicode.GetBytes(text + "\0")));

        var window = owner.TryGetPlatformHandle()?.Handle ?? throw new InvalidOperationException("The window has no handle");
        // Ten opens are tried with 20 ms pauses between them, nine pauses or about 180 ms, before
        // giving up.
        for (var attempt = 1; !OpenClipboard(window); attempt++) {
            if (attempt == 10) throw new IOException("Another app is using the clipboard");
            Thread.Sleep(20);
        }
        try {
            // Emptying clears the previous content and makes this window the clipboard owner.
            if (!EmptyClipboard()) throw new Win32Exception();
            foreach (var (format, bytes) in formats) {
                var memory = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
                if (memory == 0) throw new OutOfMemoryException();
                // The block must be locked to get a writable address, and is unlocked again before
                // it is handed over.
                var pointer = GlobalLock(memory);
                if (pointer == 0) { GlobalFree(memory); throw new OutOfMemoryException(); }
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
                GlobalUnlock(memory);
                // A successful SetClipboardData gives the block away - only free it when that fails.
                if (SetClipboardData(format, memory) == 0) { GlobalFree(memory); throw new Win32Exception(); }
            }
            return true;
        } finally { CloseClipboard(); }
    }

    // A bottom-up 32-bit DIB for receivers that do not read PNG.
    static byte[] Dib(Bitmap image) {
        var width = image.PixelSize.Width;
        var height = image.PixelSize.Height;
        using var bitmap = new WriteableBitmap(image.PixelSize, image.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var frame = bitmap.Lock();
        image.CopyPixels(frame);
        // A 40-byte BITMAPINFOHEADER then 4 bytes per pixel; header fields not written stay zero,
        // including the compression field.
        var dib = new byte[40 + width * height * 4];
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
        BinaryPrimitives.WriteInt16LittleEndian(dib.AsSpan(12), 1);
        BinaryPrimitives.WriteInt16LittleEndian(dib.AsSpan(14), 32);
        // A positive height marks bottom-up rows, so DIB row 0 takes the image's last row: with
        // height 3, DIB row 0 copies frame row 2.
        for (var row = 0; row < height; row++) Marshal.Copy(frame.Address + (height - 1 - row) * frame.RowBytes, dib, 40 + row * width * 4, width * 4);
        return dib;
    }

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll")] static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll")] static extern nint GlobalFree(nint h);
}
