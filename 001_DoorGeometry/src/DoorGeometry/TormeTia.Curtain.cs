/*
 * Declares a Win32 binding to user32's GetCursorPos, which fills a struct with two integer screen
 * coordinates.
 */
using System.Runtime.InteropServices;

namespace DoorGeometry;

/// <summary>Reads the screen cursor position.</summary>
internal static class CursorInterop
{
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out CursorPoint p);

    private struct CursorPoint
    {
        public int X;
        public int Y;
    }
}
