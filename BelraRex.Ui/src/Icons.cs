/*
 * Caches 64-pixel game icon bitmaps by exe path; Get returns null until a background load stores
 * the bitmap and raises Changed.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;
using BelraRex.Ui.Models;

namespace BelraRex.Ui;

/// <summary>按 exe 路径缓存游戏大图标，并通知视图模型那个条目变了。</summary>
internal sealed class Icons : IGameIcons
{
    /// <summary>请求的大小；Win32 的 large 图标就是 32，放大到 64 不粗糙，再大就糊。</summary>
    private const int Size = 64;

    /// <summary>
    /// A null value marks a path whose load is pending or failed; failed paths are never retried.
    /// </summary>
    private readonly Dictionary<string, Bitmap> cache = new();

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public object? Get(string exePath)
    {
        if (cache.TryGetValue(exePath, out var bmp)) return bmp;
        cache[exePath] = null!; // 占住这个键，免得每帧重复发起同一次提取
        _ = LoadAsync(exePath);
        return null;
    }

    private async Task LoadAsync(string path)
    {
        // Reading and decoding run via Task.Run.
        var bmp = await Task.Run(() =>
        {
            var icon = GameIcon.Read(path);
            if (icon is null) return null;
            try
            {
                using var ms = new MemoryStream(icon);
                return Bitmap.DecodeToWidth(ms, Size);
            }
            catch (Exception) { return null; } // 解码失败就当没有，留给占位符
        });
        // Failure leaves the null placeholder, so Changed is not raised.
        if (bmp is null) return;
        cache[path] = bmp;
        Changed?.Invoke();
    }
}
