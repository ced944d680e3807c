using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;


namespace RevitBoard.Ui;

/// <summary>
/// Toggle between filling the work area and the remembered bounds.  Maximizing the window fills the work
/// area instead.
/// </summary>
public sealed class WindowFit
{
    private readonly System.Windows.Window win;
    private Rect? restore;
    /// <summary>
    /// Set while the handler changes WindowState itself, so the nested StateChanged it raises is
    /// ignored.
    /// </summary>
    private bool handling;

    public WindowFit(System.Windows.Window w)
    {
        win = w;
        win.StateChanged += (_, _) =>
        {
            // Maximize is turned back into Normal, then the window fills the work area by size,
            // keeping the restore bounds.
            if (handling || win.WindowState != WindowState.Maximized)
                return;
            handling = true;
            try
            {
                win.WindowState = WindowState.Normal;
                // When already filled, a maximize only returns to Normal and keeps the same fill.
                if (restore == null)
                    Fill();
            }
            finally
            {
                handling = false;
            }
        };
    }

    /// <summary>Whether the window fills the work area, with its earlier bounds kept.</summary>
    public bool IsFilled => restore.HasValue;

    /// <summary>Where the window stands when it is not filling the work area.</summary>
    public Rect NormalBounds => restore
        ?? (win.WindowState != WindowState.Normal
            ? win.RestoreBounds
            : new Rect(win.Left, win.Top, win.Width, win.Height));

    public void Toggle()
    {
        if (restore != null)
        {
            var r = restore.Value;
            // Cleared before moving, so IsFilled is false as soon as the bounds are restored.
            restore = null;
            win.Left = r.Left;
            win.Top = r.Top;
            win.Width = r.Width;
            win.Height = r.Height;
        }
        else
        {
            Fill();
        }
    }

    /// <summary>Fill the work area of the monitor the window is on.</summary>
    public void Fill()
    {
        var area = WorkAreaOf(win);
        // An empty area leaves the window and restore state unchanged.
        if (area.IsEmpty)
            return;
        restore = new Rect(win.Left, win.Top, win.Width, win.Height);
        win.Left = area.Left;
        win.Top = area.Top;
        win.Width = area.Width;
        win.Height = area.Height;
    }

    /// <summary>The work area (device-independent pixels) of the monitor that holds the window.</summary>
    public static Rect WorkAreaOf(System.Windows.Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // With no handle yet, the primary screen's work area stands in.
        if (hwnd == nint.Zero)
            return SystemParameters.WorkArea;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        // Flag 2 picks the nearest monitor, so a window partly off every screen still gets one.
        var monitor = MonitorFromWindow(hwnd, 2);      // MONITOR_DEFAULTTONEAREST
        if (monitor == nint.Zero || !GetMonitorInfo(monitor, ref info))
            return SystemParameters.WorkArea;
        var px = new Rect(info.rcWork.left, info.rcWork.top,
            info.rcWork.right - info.rcWork.left, info.rcWork.bottom - info.rcWork.top);
        // Monitor coordinates are device pixels; at 150% scaling a 1920-pixel-wide area becomes
        // 1280 units.
        var transform = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice
                        ?? Matrix.Identity;
        var topLeft = transform.Transform(px.TopLeft);
        var bottomRight = transform.Transform(px.BottomRight);
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Put the window back where it was; if the position is off every visible screen, centre it.  A size is
    /// applied only when it is large enough.  <paramref name="fill"/> fills the work area once the window has loaded.
    /// </summary>
    public void Restore(double left, double top, double width, double height, bool fill)
    {
        // Sizes at or below 200 by 150 are ignored and the window keeps its own.
        if (width > 200)
            win.Width = width;
        if (height > 150)
            win.Height = height;

        // NaN marks a position never saved, which centres the window.
        if (!double.IsNaN(left) && !double.IsNaN(top) && OnScreen(left, top, win.Width))
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = left;
            win.Top = top;
        }
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        if (fill)
        {
            win.Loaded += OnLoaded;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        win.Loaded -= OnLoaded;
        // Deferred to Loaded priority so the fill comes after the window has taken its first size
        // and position.
        win.Dispatcher.BeginInvoke(new Action(Fill), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// At least 100 units, or the whole width when narrower, must lie right of the virtual screen's
    /// left edge; the left edge must be more than 60 units from the right; top must lie within the
    /// virtual screen, 10 units above it to 40 short of its bottom.
    /// </summary>
    private static bool OnScreen(double left, double top, double width) =>
        left + Math.Min(100, width) > SystemParameters.VirtualScreenLeft
        && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 60
        && top > SystemParameters.VirtualScreenTop - 10
        && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hmonitor, ref MONITORINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// Field order and sizes follow the Win32 layout; cbSize must be set before GetMonitorInfo is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }
}
