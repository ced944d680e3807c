using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RevitBoard.Ui;

/// <summary>
/// Hands the focus back to the owner window when one of the plugin windows closes.
/// <para>
/// Closing a window asks Windows to activate the next window in the Z-order, which need not be
/// the window it belongs to. <see cref="Attach"/> brings the owner forward again as the window
/// closes.
/// </para>
/// </summary>
public static class OwnerFocus
{
    /// <summary>
    /// Used for an owner known only by its handle, where there is no WPF window to activate.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Hands the focus back to the owner when <paramref name="w"/> closes.</summary>
    public static void Attach(Window w)
    {
        // This is hooked on Closing, not Closed, so the owner is brought forward before Windows
        // activates another window.
        w.Closing += (_, e) =>
        {
            // Only handlers attached before this one can have cancelled the close at this point.
            if (e.Cancel) return;
            try
            {
                if (w.Owner != null) { w.Owner.Activate(); return; }  // WPF owns it directly
                // An owner set by handle, or else the process's main window.
                nint owner = new WindowInteropHelper(w).Owner;
                // With no owner at all, the process's main window takes the focus.
                if (owner == nint.Zero) owner = Process.GetCurrentProcess().MainWindowHandle;
                // Skipped when the fallback handle is the closing window itself.
                if (owner != nint.Zero && owner != new WindowInteropHelper(w).Handle)
                    SetForegroundWindow(owner);
            }
            catch { /* no owner to hand back to */ }
        };
    }
}
