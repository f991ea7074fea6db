/*
 * Reads the pixels of a window named by its handle. The handle is checked first. The whole client
 * area is then copied into a top-down 32-bit buffer through PrintWindow and GetDIBits. Each
 * requested region is cut from that buffer, clamped to the client area, with only the low 24 color
 * bits kept. The work runs through Task.Run, so the token can only prevent a start.
 */
using BotLab.Client.BotInterface;
using Pine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client;

/// <summary>
/// Reads pixels from any window on the desktop. The window id is the window's handle in decimal.
/// </summary>
public class ReadFromWindowHandlerViaWinApi
{
    public Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> ReadFromWindow(
        string windowId,
        ReadFromWindowMethodStruct readFromWindow,
        CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // A non-numeric id and a handle that no longer names a window both give
            // WindowNotFoundError, with an empty list of open windows.
            if (!long.TryParse(windowId, out var windowHandleValue) || !WinApi.IsWindow(new IntPtr(windowHandleValue)))
            {
                return Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.err(
                    new InvokeMethodOnWindowError.WindowNotFoundError(
                        new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(ImmutableList<string>.Empty)));
            }

            // The client area is copied once, however many regions are requested.
            var (width, height, pixels) = CopyClientArea(new IntPtr(windowHandleValue));

            return Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.ok(
                new InvokeMethodOnWindowResult.ReadFromWindowMethodResult(
                    width, height, CutRegions(pixels, width, height, readFromWindow.regions)));
        },
        cancellationToken);

    /// <summary>
    /// pixels holds the client area row by row, with the blue, green and red bytes of each pixel in
    /// its lowest bytes. Each region is cut to the client area.
    /// </summary>
    static public IReadOnlyList<WindowRegionPixels> CutRegions(
        int[] pixels, int width, int height, IEnumerable<Rect2dStruct> regions) =>
        regions.Select(region =>
        {
            // Clamping right and bottom to at least left and top keeps every size non-negative.
            // Example: width 100, x 90, width 30 gives left 90, right 100, width 10; x -5, width
            // 10 gives left 0, right 5.
            var left = Math.Clamp(region.x, 0, width);
            var top = Math.Clamp(region.y, 0, height);
            var right = Math.Clamp(region.x + region.width, left, width);
            var bottom = Math.Clamp(region.y + region.height, top, height);

            // Each row is the slice of the flat buffer from row*width+left to row*width+right; the
            // mask drops the top byte, so each pixel reads as 0xRRGGBB.
            return new WindowRegionPixels(
                new Rect2dStruct(left, top, right - left, bottom - top),
                Enumerable.Range(top, bottom - top)
                .Select(row => pixels[(row * width + left)..(row * width + right)].Select(pixel => pixel & 0xFFFFFF).ToArray())
                .ToArray());
        })
        .ToImmutableList();

    /// <summary>
    /// Every GDI object made here is freed in finally, even when a call in between fails.
    /// </summary>
    static (int width, int height, int[] pixels) CopyClientArea(IntPtr windowHandle)
    {
        WinApi.GetClientRect(windowHandle, out var clientRect);

        // Client coordinates start at zero, so these differences are the client size.
        var width = clientRect.right - clientRect.left;
        var height = clientRect.bottom - clientRect.top;
        var pixels = new int[width * height];

        // The memory context and the bitmap are made compatible with the window's context, so the
        // copy has the same pixel format.
        var windowDeviceContext = WinApi.GetDC(windowHandle);
        var memoryDeviceContext = WinApi.CreateCompatibleDC(windowDeviceContext);
        var bitmap = WinApi.CreateCompatibleBitmap(windowDeviceContext, width, height);

        try
        {
            // PrintWindow draws into the bitmap selected in the memory context; the previous
            // object is kept so it can be put back.
            var previousObject = WinApi.SelectObject(memoryDeviceContext, bitmap);

            // PW_CLIENTONLY limits the drawing to the client area, and PW_RENDERFULLCONTENT asks
            // for the full rendered content.
            WinApi.PrintWindow(windowHandle, memoryDeviceContext, WinApi.PW_CLIENTONLY | WinApi.PW_RENDERFULLCONTENT);

            // GetDIBits needs the bitmap out of the device context.
            WinApi.SelectObject(memoryDeviceContext, previousObject);

            // A negative height asks for rows from the top down.
            var bitmapInfo = new WinApi.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<WinApi.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
            };

            // Fills pixels with height rows; biCompression stays 0 for uncompressed RGB, and usage
            // 0 asks for RGB colors.
            WinApi.GetDIBits(memoryDeviceContext, bitmap, 0, (uint)height, pixels, ref bitmapInfo, 0);
        }
        finally
        {
            // ReleaseDC pairs with GetDC; the delete calls pair with the create calls above.
            WinApi.DeleteObject(bitmap);
            WinApi.DeleteDC(memoryDeviceContext);
            WinApi.ReleaseDC(windowHandle, windowDeviceContext);
        }

        return (width, height, pixels);
    }

    static class WinApi
    {
        public const uint PW_CLIENTONLY = 1;

        public const uint PW_RENDERFULLCONTENT = 2;

        public struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Field order and sizes follow the Win32 layout, because it is passed by reference to
        /// GetDIBits.
        /// </summary>
        public struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        [DllImport("user32.dll")]
        static public extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static public extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        static public extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        static public extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        static public extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("gdi32.dll")]
        static public extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        static public extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);

        [DllImport("gdi32.dll")]
        static public extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        static public extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32.dll")]
        static public extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// The Out attribute makes the marshaller copy the filled pixels back into the managed
        /// array.
        /// </summary>
        [DllImport("gdi32.dll")]
        static public extern int GetDIBits(
            IntPtr hdc, IntPtr hbm, uint start, uint cLines, [Out] int[] lpvBits, ref BITMAPINFOHEADER lpbmi, uint usage);
    }
}
