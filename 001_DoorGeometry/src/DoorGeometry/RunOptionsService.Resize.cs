using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WindowGeometry;
using App.Commands;

namespace DoorGeometry;

public static partial class RunPanelState
{
    /// <summary>Resizes the last run: a running modal tool is sent on so it picks the sizes up, else the ExternalEvent does it.</summary>
    private static void PanelResize(double[] sizes)
    {
        // Stored first so both the modal tool and the event handler find the sizes.
        SessionPendingSizes = sizes;
        Log.Info(string.Format("{0}: another size asked in the panel for the last run ({1})", SessionTitle, string.Join(" x ", sizes.Select(s => UnitConversion.FromInternalMillimeters(s).ToString("0.#")))));
        if (SessionModal)
        {
            // Escape breaks the tool's pick prompt so its loop can take the pending sizes.
            SessionPanel?.SendEscape();   // running modal tool → it picks the sizes up in its loop
            return;
        }
        // Model changes from a non-modal window must run inside a Revit API context, which the
        // event provides.
        SessionEvent?.Raise();   // no tool running → the handler picks the sizes up
    }

    /// <summary>Does a queued resize while no tool runs.</summary>
    private sealed class ResizeEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                // Prefers the document the run was drawn in over whichever is active.
                Document? doc = SessionLastDoc != null && SessionLastDoc.IsValidObject ? SessionLastDoc : app.ActiveUIDocument?.Document;
                if (doc != null && TryApplyPendingSize(doc, out string? outcome))
                    Log.Info("Run options panel (no tool running): " + outcome);
            }
            catch (Exception ex)
            {
                Log.Info("Run options panel: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                // Any failure is shown here, since nothing else reports errors from an external
                // event.
                TaskDialog.Show("Run options", ex is UtilityException ? ex.Message : "The size could not be changed: " + ex.Message);
            }
        }

        public string GetName()
        {
            return "TormeTia: change size";
        }
    }
}
