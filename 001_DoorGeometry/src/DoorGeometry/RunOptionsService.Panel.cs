/*
 * Remembers which run was drawn last and later resizes it to a size the panel queued.
 * RecordLastRun stores the curve id, kind and document in session fields and then shows the run.
 * TryApplyPendingSize takes the queued sizes once, finds the curve again in the recorded document
 * and writes one or two size parameters in a single transaction. It then shows the run again with
 * a note giving the new size. Listed Revit and IO errors are logged and reported through the
 * outcome text rather than thrown, so the calling tool keeps going.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using WindowGeometry;
using App.Commands;
using TormeTia.Core.Fitting;

namespace DoorGeometry;

public static partial class RunPanelState
{
    /// <summary>Remembers the run drawn last so the panel can show and resize it.</summary>
    public static void RecordLastRun(Document doc, Autodesk.Revit.DB.MEPCurve curve, MepKind kind, double[] sizes, FittingType fittingType)
    {
        // Kept with or without an open panel (only an open one shows it), so a size the panel
        // queued always finds its run.
        if (curve == null)
            return;
        try
        {
            // The id, kind and document are stored before ShowLastRun, so a failure while showing
            // still leaves the run findable for a later resize.
            SessionLastCurveId = curve.Id;
            SessionLastCurveKind = kind;
            SessionLastDoc = doc;
            ShowLastRun(doc, curve, kind, sizes, fittingType, null);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or System.IO.FileNotFoundException)
        {
            // Showing the run is only cosmetic; a failure (or the panel's WPF not loading) must not
            // stop the tool that drew it.
            Log.Info("Run options panel: the last run could not be shown: " + ex.Message);
        }
    }

    /// <summary>One attempt at taking a size the panel queued for the last run (Revit idle only; failures end the attempt, not the tool).</summary>
    public static bool TryApplyPendingSize(Document doc, out string? outcome)
    {
        outcome = null;
        double[]? sizes = SessionPendingSizes;
        // The queue is cleared before any check, so each queued size is tried at most once: a
        // missing curve or a refused size is not retried.
        SessionPendingSizes = null;
        if (sizes == null)
            return false;
        // The recorded document wins over the one passed in while it is still valid, because the
        // stored element id only means something in the document the run was drawn in.
        if (SessionLastDoc != null && SessionLastDoc.IsValidObject && doc != SessionLastDoc)
            doc = SessionLastDoc;
        Autodesk.Revit.DB.MEPCurve? curve = SessionLastCurveId == null || !doc.IsValidObject
            ? null : doc.GetElement(SessionLastCurveId) as Autodesk.Revit.DB.MEPCurve;
        if (curve == null)
        {
            outcome = "The run drawn last is gone (undone?): nothing resized";
            // True still means the queued size was handled, even though nothing changed; false is
            // returned only when nothing was queued.
            return true;
        }
        // Parameters are listed in the same order as the sizes: pipe, round duct and conduit take
        // one diameter, while cable tray and every other kind take width then height.
        Autodesk.Revit.DB.BuiltInParameter[] parameters = SessionLastCurveKind switch
        {
            MepKind.Pipe => [Autodesk.Revit.DB.BuiltInParameter.RBS_PIPE_DIAMETER_PARAM],
            MepKind.RoundDuct => [Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_DIAMETER_PARAM],
            MepKind.Conduit => [Autodesk.Revit.DB.BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM],
            MepKind.CableTray => [Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM],
            _ => [Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_WIDTH_PARAM, Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_HEIGHT_PARAM],
        };
        string happened = string.Join(" x ", sizes.Select(s => UnitConversion.FromInternalMillimeters(s).ToString("0.#", CultureInfo.InvariantCulture)));
        using (var tx = new Autodesk.Revit.DB.Transaction(doc, "TormeTia: change size"))
        {
            tx.Start();
            try
            {
                // The loop stops at the shorter array: two sizes against a pipe's single parameter
                // set only the diameter, and one size for a cable tray sets only its width.
                for (int i = 0; i < parameters.Length && i < sizes.Length; i++)
                {
                    Autodesk.Revit.DB.Parameter? asked = curve.get_Parameter(parameters[i]);
                    // A missing or read-only parameter, or Set returning false, becomes an
                    // exception so the catch rolls back the whole transaction and no half-applied
                    // size stays.
                    if (asked == null || asked.IsReadOnly || !asked.Set(sizes[i]))
                        throw new InvalidOperationException("the size of " + curve.Id.Value + " cannot be set (" + parameters[i] + ")");
                }
                if (tx.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                    throw new InvalidOperationException("the size of " + curve.Id.Value + " was not committed");
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
            {
                // A failed Commit has already ended the transaction, so RollBack runs only while
                // it is still started.
                if (tx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started)
                    tx.RollBack();
                Log.Info(SessionTitle + ": resize refused: " + ex.Message);
                outcome = "Revit refused that size (" + ex.Message + ")";
                return true;
            }
        }
        Log.Info(SessionTitle + ": the last run " + curve.Id.Value + " resized to " + happened + " mm from the panel");
        ForgeTypeId unit = UnitConversion.GetSizeSpec(SessionLastCurveKind);
        // The log line above reports millimetres, while the outcome text uses the size unit and
        // suffix for the run's kind.
        string newSize = string.Join(" x ", sizes.Select(s => LengthUnits.FormatForSpec(unit, UnitConversion.FromInternalMillimeters(s)))) + LengthUnits.UnitSuffix(unit);
        outcome = "✓ Size changed to " + newSize;
        try
        {
            // The recorded sizes and fitting type are passed as they stand; the new size reaches
            // the panel only through the note text.
            ShowLastRun(doc, curve, SessionLastCurveKind, SessionLastSizes, SessionLastFittingType, "changed to " + newSize);   // show the new size as the last run
        }
        catch (Exception snapshotEx) when (snapshotEx is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or System.IO.FileNotFoundException)
        {
            Log.Info("Run options panel: " + snapshotEx.Message);
        }
        return true;
    }
}
