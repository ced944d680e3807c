using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitBoard.Ui;

/// <summary>
/// Takes a screengrab of a rectangle of the screen, or prints the part of the program's own window that holds
/// it, and brings a window to the front. The screengrab comes from GDI.
/// </summary>
public static class ScreenCapture
{
    /// <summary>The screengrab of a rectangle of the screen, in absolute screen points.</summary>
    public static BitmapSource? Capture(int left, int top, int width, int height)
    {
        if (width <= 0 || height <= 0) { return null; }
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            // SRCCOPY; CAPTUREBLT also brings layered windows into the grab.
            const int SrcCopy = 13369376;
            const int CaptureBlt = 1073741824;
            // The memory DC holds a bitmap of exactly width × height, and the screen is read from
            // the given screen point.
            if (!BitBlt(memory, 0, 0, width, height, screen, left, top, SrcCopy | CaptureBlt)) { return null; }
            // A bitmap cannot be turned into a BitmapSource while it is still selected into a DC;
            // selecting the old one again in finally does no harm.
            SelectObject(memory, old);
            return ToBitmapSource(bitmap);
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// A screenshot of the program's own window, printed from the window itself rather than from the display.
    ///
    /// <see cref="Capture"/> reads what is on the screen, so a window lying over the drawing is drawn into the
    /// picture. Here the window of this process that covers the region is printed and the region is cut out
    /// of it. A result of one flat colour is put aside, since a window that does not draw into the memory
    /// bitmap leaves it empty, and the caller can then fall back on the grab of the screen.
    /// </summary>
    public static BitmapSource? CaptureOwnWindowArea(int left, int top, int width, int height, out string how)
    {
        how = "no window of this program holds the view";
        if (width <= 0 || height <= 0) { return null; }
        var window = WindowAt(left, top, width, height);
        // The whole window is printed, including its frame, so the offsets that follow are taken
        // from the window's outer rectangle.
        if (window == IntPtr.Zero || !GetWindowRect(window, out var rect)) { return null; }
        var windowWidth = rect.Right - rect.Left;
        var windowHeight = rect.Bottom - rect.Top;
        if (windowWidth <= 0 || windowHeight <= 0) { return null; }

        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, windowWidth, windowHeight);
        var old = SelectObject(memory, bitmap);
        BitmapSource printed;
        try
        {
            // PW_RENDERFULLCONTENT is needed for content drawn by the GPU, which a plain print
            // leaves black.
            const uint PwRenderFullContent = 0x00000002;
            if (!PrintWindow(window, memory, PwRenderFullContent))
            {
                how = "PrintWindow failed";
                return null;
            }
            SelectObject(memory, old);
            printed = ToBitmapSource(bitmap);
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }

        // Screen coordinates become coordinates in the window bitmap; example: region at (300,
        // 200) in a window at (100, 50) starts at (200, 150).
        var inside = new Int32Rect(left - rect.Left, top - rect.Top, width, height);
        if (inside.X < 0 || inside.Y < 0 || inside.X + inside.Width > printed.PixelWidth
            || inside.Y + inside.Height > printed.PixelHeight)
        {
            how = "the view lies outside its window";
            return null;
        }
        var cropped = new CroppedBitmap(printed, inside);
        cropped.Freeze();
        // A failed print gives a flat picture instead of an error, so this check is what sends the
        // caller back to the screen grab.
        if (IsOneColour(cropped))
        {
            how = "the window drew an empty picture";
            return null;
        }
        how = "drawn by the window";
        return cropped;
    }

    /// <summary>Whether the centre of the region is covered by a window of another program.</summary>
    public static bool IsCoveredByOtherProgram(int left, int top, int width, int height, out string? coveredBy)
    {
        coveredBy = null;
        var topWindow = WindowFromPoint(new ScreenPoint { X = left + width / 2, Y = top + height / 2 });
        if (topWindow == IntPtr.Zero) { return false; }
        // GA_ROOT: the top-level window is checked, because a child window can belong to a hosted
        // control of another process.
        GetWindowThreadProcessId(GetAncestor(topWindow, 2), out var process);
        if ((int)process == Process.GetCurrentProcess().Id) { return false; }
        try { coveredBy = Process.GetProcessById((int)process).ProcessName; }
        catch { coveredBy = "pid " + process; }
        return true;
    }

    /// <summary>Brings the given window to the front, restoring it when it is minimised.</summary>
    public static void BringToFront(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) { return; }
        // SW_RESTORE; a minimised window would otherwise come to the front and still be minimised.
        if (IsIconic(hwnd)) { ShowWindow(hwnd, 9); }
        SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// The smallest window of this process that is shown, not minimised, and covers the given region of the
    /// screen entirely.
    /// </summary>
    private static IntPtr WindowAt(int left, int top, int width, int height)
    {
        uint currentProcess = (uint)Process.GetCurrentProcess().Id;
        var found = new List<(IntPtr hwnd, long area)>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var process);
            if (process == currentProcess && IsWindowVisible(hwnd) && !IsIconic(hwnd)
                && GetWindowRect(hwnd, out var rect) && rect.Left <= left && rect.Top <= top
                && rect.Right >= left + width && rect.Bottom >= top + height)
            {
                // A long is used because the width times the height can go past the range of an
                // int on a large desktop.
                found.Add((hwnd, (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top)));
            }
            return true;
        }, IntPtr.Zero);
        // The smallest window that still covers the region is taken, so a dialog or tool window
        // wins over the main window behind it.
        found.Sort((a, b) => a.area.CompareTo(b.area));
        return found.Count > 0 ? found[0].hwnd : IntPtr.Zero;
    }

    /// <summary>Whether the picture is one flat colour — a window drawn empty.</summary>
    private static bool IsOneColour(BitmapSource picture)
    {
        var bitmap = new FormatConvertedBitmap(picture, PixelFormats.Bgr32, null, 0);
        int stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        const int Tolerance = 6;
        // Each sample lands on the start of a pixel and about 20000 pixels are tested; example: a
        // 1000 × 1000 picture is read every 50th pixel.
        int step = Math.Max(4, pixels.Length / 4 / 20000 * 4);
        // The first pixel is the reference, and ±6 per channel lets slight noise or dithering
        // still count as one colour.
        byte r = pixels[2], g = pixels[1], b = pixels[0];
        for (int i = 0; i + 2 < pixels.Length; i += step)
        {
            if (Math.Abs(pixels[i + 2] - r) > Tolerance || Math.Abs(pixels[i + 1] - g) > Tolerance
                || Math.Abs(pixels[i] - b) > Tolerance)
            {
                return false;
            }
        }
        return true;
    }

    private static BitmapSource ToBitmapSource(IntPtr bitmap)
    {
        var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero,
                                                           Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        source.Freeze();
        return source;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Win32Rect rect);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(ScreenPoint point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int command);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height,
                                                               IntPtr src, int sourceX, int sourceY, int rop);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Win32Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenPoint { public int X, Y; }
}
