/*
 * Clears the panel's session state when a tool run ends or the panel is shut. Close drops every
 * session reference before closing the window, and ResetRunState saves a modal run's choice, keeps
 * a pinned panel open and clears the fixed sizes.
 */
using WindowGeometry;
using Framing;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry;

public static partial class RunPanelState
{
    private static void Close()
    {
        OptionsWindow? panel = SessionPanel;
        // The fields are cleared before the window closes, so the state is reset even when Close
        // throws.
        SessionPanel = null;
        SessionLastCurveId = null;
        SessionLastDoc = null;
        SessionPendingSizes = null;
        try
        {
            panel?.Close();
        }
        catch (InvalidOperationException) { }   // owned by another window: no shutting
    }

    /// <summary>End of a tool's run: the choice is remembered, a pinned panel stays, anything else closes.</summary>
    public static void ResetRunState()
    {
        bool modal = SessionModal;
        SessionModal = false;
        // Only a panel that a modal tool waited on is saved and closed here; a panel opened while
        // no tool runs is left alone.
        if (SessionPanel != null & modal)
        {
            if (GetCurrentRun != null)
            {
                FitSettings settings = FitSettings.Load();
                SaveRunMemory(settings, SessionCustomKind, GetCurrentRun);
                settings.Save();
            }
            if (SessionPanel.IsPinned())
                SessionPanel.ApplyRunState(false, SessionTitle);
            else
                Close();
        }
        // The choice and fixed sizes are cleared in every case, so the next run sizes from the
        // scan unless the panel sets them again.
        GetCurrentRun = null;
        GetFixedHeight = 0;
        GetFixedWidth = 0;
        GetFixedDiameter = 0;
        SessionPendingSizes = null;
    }
}
