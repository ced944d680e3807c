using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using App.Commands;
using Commands;
using TormeTia.Core.Fitting;
using WindowGeometry;

namespace Commands
{
    /// <summary>DIM Point: formats a length for the height text shown next to a support.</summary>
    [Transaction(TransactionMode.Manual)]
    public class DimPointFormatter : RevitCommandBase
    {
        private const string ToolName = "DIM Point";

        /// <summary>Pairs of clicks on the point cloud, each distance shown in the view until the tool ends; Esc stops.</summary>
        protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.UIApplication app)
        {
            Autodesk.Revit.UI.UIDocument uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
            if (uidoc.ActiveView is not View3D view)
                throw new UtilityException("Open a 3D view that shows the point cloud, then run DIM Point.");
            var clouds = DoorGeometry.PipeFitPicker.GetPointCloudInstances(uidoc.Document, view);
            if (clouds.Count == 0)
                throw new UtilityException("The current view shows no point cloud.");
            var settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
            Accounts.DimPointServer server = Accounts.DimPointServer.Attach(uidoc);
            int measured = 0;
            using (var session = DoorGeometry.PipeFitPicker.StartPickSession(uidoc, clouds, settings))
            {
                try
                {
                    while (true)
                    {
                        XYZ start = DoorGeometry.PipeFitPicker.PickFitPoint(uidoc, clouds, settings, ToolName + "  ·  Click point 1 (Esc to stop)", 1, session);
                        XYZ end = DoorGeometry.PipeFitPicker.PickFitPoint(uidoc, clouds, settings, ToolName + "  ·  Click point 2 (Esc to stop)", 2, session);
                        string label = FormatLength(uidoc.Document, start.DistanceTo(end));
                        Log.Info(ToolName + ": " + label);
                        measured++;
                        // Without the 3-D preview service the distance is shown in a dialog instead.
                        if (server == null)
                            Autodesk.Revit.UI.TaskDialog.Show(ToolName, label);
                        else
                        {
                            server.AddSegment(start, end, label);
                            Accounts.DimPointServer.RefreshView(uidoc);
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc ends the tool; the measurements go with it.
                }
                finally
                {
                    server?.Clear();
                    if (server != null)
                        Accounts.DimPointServer.RefreshView(uidoc);
                }
            }
            return measured > 0 ? Autodesk.Revit.UI.Result.Succeeded : Autodesk.Revit.UI.Result.Cancelled;
        }

        /// <summary>Formats a length in internal units: in millimetres unless the unit mode is 'Auto', otherwise with the project's length format, adding a unit symbol when the project shows none.</summary>
        internal static string FormatLength(Document d, double length)
        {
            // Any unit mode other than 'Auto' ignores the project's settings and always shows
            // millimetres with at most one decimal.
            if (LengthUnits.UnitMode() != "Auto")
            {
                return LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(length), "0.#");
            }

            Units du = d.GetUnits();
            try
            {
                FormatOptions f = du.GetFormatOptions(SpecTypeId.Length);
                ForgeTypeId unit = f.GetUnitTypeId();

                // A format with no unit symbol would print a bare number, so a symbol is added
                // only when the project shows none.
                if (string.IsNullOrEmpty(f.GetSymbolTypeId().TypeId))
                {
                    // The first non-empty valid symbol for the project's unit is used; when the
                    // unit has none, the plain project format below applies.
                    ForgeTypeId sym = Autodesk.Revit.DB.FormatOptions.GetValidSymbols(unit)
                        .FirstOrDefault(s => !string.IsNullOrEmpty(s.TypeId));
                    if (sym != null)
                    {
                        // The symbol is set on a copy, so the project's own format options stay as
                        // they are.
                        FormatOptions f2 = new FormatOptions(f);
                        f2.SetSymbolTypeId(sym);
                        FormatValueOptions opts = new FormatValueOptions();
                        opts.SetFormatOptions(f2);
                        return UnitFormatUtils.Format(du, SpecTypeId.Length, length, false, opts);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here only loses the added symbol: the text still falls back to the
                // plain project format below.
                Log.Warn(ToolName + ": unit symbol not added: " + ex.Message);
            }

            // Reached when the project already shows a symbol, when no symbol was found, or after
            // a failure.
            return UnitFormatUtils.Format(du, SpecTypeId.Length, length, false);
        }
    }
}

namespace FittingKinds
{
    [Transaction(TransactionMode.Manual)]
    public class ElbowFitting : CustomFitCommandBase
    {
        protected override MepKind GetMepKind() => MepKind.Pipe;
    }

    [Transaction(TransactionMode.Manual)]
    public class TeeFitting : CustomFitCommandBase
    {
        protected override MepKind GetMepKind() => MepKind.RoundDuct;
    }

    [Transaction(TransactionMode.Manual)]
    public class TapFitting : CustomFitCommandBase
    {
        protected override MepKind GetMepKind() => MepKind.Conduit;
    }
}
