/*
 * Abstract base for Revit commands that fit walls to a point cloud and place them one after
 * another until Esc. ExecuteCore fills a PointCloudContext, stops early if the view shows no
 * cloud, runs the PrepareContext hook, opens a pick session and calls PlaceWall while IsEnabled
 * stays true, then runs FinishContext in a finally. Each PlaceWall turns one or two clicks into
 * metres for the WallFitter, converts the report back to model units as a WallLine and builds the
 * wall. Subclasses supply the prompt prefix and choose the two-click mode; the static helpers look
 * up wall and level names, find or create wall types, derive a view's cut height and snap values
 * to a grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accounts;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Revit;
using TormeTia.Revit.Infrastructure;

namespace TrimMep;

public abstract class FamilyNameLookup : global::App.Commands.RevitCommandBase
{
    private const double DefaultGrid = 1.0;

    /// <summary>
    /// Prefix of every prompt, error message and log line the command writes.
    /// </summary>
    protected abstract string CommandText { get; }

    /// <summary>
    /// False reads the wall around one click; true reads it between two clicks in the gap and needs
    /// a cut height even in a view from the side.
    /// </summary>
    protected virtual bool UsesPickTool
    {
        get { return false; }
    }

    /// <summary>
    /// Called once the context is filled and CloudFitState is set, before the pick session opens;
    /// if it throws, FinishContext does not run.
    /// </summary>
    protected virtual void PrepareContext(global::App.Commands.PointCloudContext context)
    {
    }

    /// <summary>
    /// Runs in the finally, after Esc, after an error out of PlaceWall, or after the loop ends
    /// because IsEnabled turned false.
    /// </summary>
    protected virtual void FinishContext(global::App.Commands.PointCloudContext context)
    {
    }

    /// <summary>
    /// Keeps placing walls until Esc: Fast Wall reads the whole wall around one click (on a face
    /// in a view from the side, in the gap between the faces in a view from above cut through the
    /// walls); the pick tool reads it between two clicks in the gap at its ends.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        UIDocument uiDocument = app.ActiveUIDocument;
        // IsEnabled starts true; the loop below ends only when it turns false or an exception
        // leaves PlaceWall.
        global::App.Commands.PointCloudContext context = new global::App.Commands.PointCloudContext
        {
            UiApplication = app,
            ActiveDocument = uiDocument,
            Document = uiDocument.Document,
            ActiveView = uiDocument.ActiveView,
            FitSettings = FitSettings.Load(),
            IsEnabled = true
        };
        // The clouds are collected once for the whole series; with none, the error is thrown
        // before PrepareContext, so neither hook runs.
        context.PointClouds = global::DoorGeometry.PipeFitPicker.GetPointCloudInstances(context.Document, context.ActiveView);
        if (context.PointClouds.Count == 0)
        {
            throw new global::App.Commands.UtilityException(CommandText + ": this view shows no point cloud.");
        }
        // Derived once from the settings loaded above and handed to every wall the series builds.
        context.CloudFitState = WallFitOptions.FromSettings(context.FitSettings);
        PrepareContext(context);
        try
        {
            // The using disposes the pick session as the series ends, by Esc or by error, before
            // FinishContext runs.
            using (context.CloudViewState = global::DoorGeometry.PipeFitPicker.StartPickSession(uiDocument, context.PointClouds, context.FitSettings))
            {
                while (context.IsEnabled)
                {
                    PlaceWall(context);
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc ends the series; the walls placed stay.
        }
        finally
        {
            FinishContext(context);
        }
        // Reached after Esc or a normal loop end; any other exception, including a failed fit,
        // leaves through the finally with no result.
        return Result.Succeeded;
    }

    /// <summary>
    /// Places one wall. A fit that is not selected throws, which ends the whole series rather than
    /// just skipping the wall.
    /// </summary>
    private void PlaceWall(global::App.Commands.PointCloudContext context)
    {
        FitSettings settings = context.FitSettings;
        // The fitters read the cloud at the wall's own point spacing.
        FitSettings reading = FitSettings.Load();
        reading.PointSpacingMm = settings.FastWallPointSpacingMm;
        PointSampler sampler = global::DoorGeometry.PipeFitPicker.CreateSampler(context.PointClouds, reading);
        Geometry.Tolerances tolerances = ToTolerances(settings);
        XYZ viewDirection = context.ActiveView.ViewDirection;
        // The view direction is a unit vector, so |Z| > 0.7 means it is tilted more than about 44°
        // from horizontal: a plan (Z = 1) counts as from above, a 3D view tilted 30° (Z = 0.5) as
        // from the side.
        bool fromAbove = Math.Abs(viewDirection.Z) > 0.7;
        double? cut = GetCutPlaneElevation(context.Document, context.ActiveView);
        // The clicks of the pick tool and of views from above are flattened and raised to the cut
        // height, so without one they have no usable Z; a single click from the side does not use
        // it.
        if ((UsesPickTool || fromAbove) && cut == null)
        {
            throw new global::App.Commands.UtilityException(CommandText + ": seen from above, cut the view through the walls (a plan, or a 3D view with its Section Box).");
        }
        Geometry.FitReport report;
        // Restarted before the picks, so ReadTimeMs includes the time spent clicking as well as
        // fitting.
        context.Timer.Restart();
        if (UsesPickTool)
        {
            XYZ first = global::DoorGeometry.PipeFitPicker.PickPoint(context.ActiveDocument, context.CloudViewState, CommandText + "  ·  Click in the gap between the faces at one end of the wall (Esc to stop)");
            XYZ second = global::DoorGeometry.PipeFitPicker.PickPoint(context.ActiveDocument, context.CloudViewState, CommandText + "  ·  Click in the gap at the other end (Esc to stop)");
            // Both clicks are flattened and placed at the cut height, so clicks on any work plane
            // are read at the same level.
            report = Geometry.WallFitter.FitWallBetweenClicks(ToMetres(Flatten(first), cut.Value), ToMetres(Flatten(second), cut.Value), sampler, tolerances);
        }
        else
        {
            string prompt = CommandText + "  ·  Click on a wall (Esc to stop)";
            // From the side the click must lie on the face: a pick on the work plane is put onto the scan.
            XYZ click = fromAbove ? global::DoorGeometry.PipeFitPicker.PickPoint(context.ActiveDocument, context.CloudViewState, prompt)
                : global::DoorGeometry.PipeFitPicker.PickFitPoint(context.ActiveDocument, context.PointClouds, settings, prompt, 1, context.CloudViewState);
            // From the side the fitter gets the click and the negated view direction, which points
            // from the viewer into the model.
            report = fromAbove
                ? Geometry.WallFitter.FitWallInGap(ToMetres(Flatten(click), cut.Value), sampler, tolerances)
                : Geometry.WallFitter.FitWallAtClick(global::DoorGeometry.PipeFitPicker.ToMetres(click), global::DoorGeometry.PipeFitPicker.ToMetres(viewDirection.Negate()), sampler, tolerances);
        }
        context.ReadTimeMs = context.Timer.Elapsed.TotalMilliseconds;
        // The fitter's messages are logged whether or not the fit succeeded.
        global::WindowGeometry.Log.Info(CommandText + ": " + string.Join(" | ", report.messages));
        // A fit that is not selected turns its label into the error shown to the user.
        if (!report.isSelected)
        {
            throw new global::App.Commands.UtilityException(report.label);
        }
        // The report is in metres: endpoints go back through ToModel, heights and thickness
        // through ToInternalMeters; isFlagged marks a wall with only one face scanned, logged as
        // taking the default thickness.
        WallLine line = new WallLine
        {
            A = global::DoorGeometry.PipeFitPicker.ToModel(report.origin),
            B = global::DoorGeometry.PipeFitPicker.ToModel(report.target),
            Bottom = global::App.Commands.UnitConversion.ToInternalMeters(report.minValue),
            Top = global::App.Commands.UnitConversion.ToInternalMeters(report.maxValue),
            Thickness = global::App.Commands.UnitConversion.ToInternalMeters(report.threshold),
            OneSided = report.isFlagged
        };
        // note is appended to the log line after the type name, e.g. the " (new, from …)" text of
        // GetOrCreateWallType.
        Wall wall = global::DoorGeometry.WallFloorBuilder.CreateWall(context.Document, line, settings, context.CloudFitState, out string note);
        // The length is the distance between the two model endpoints, converted to millimetres.
        global::WindowGeometry.Log.Info(string.Format("{0}: wall {1}, '{2}'{3}, {4:0} mm long{5} ({6:0} ms)", CommandText, wall.Id.Value, wall.WallType.Name, note,
            global::App.Commands.UnitConversion.FromInternalMillimeters(line.A.DistanceTo(line.B)), report.isFlagged ? ", one face scanned: default thickness" : "", context.ReadTimeMs));
    }

    /// <summary>The Wall settings (mm) as the wall fitter's thresholds (m).</summary>
    private static Geometry.Tolerances ToTolerances(FitSettings settings)
    {
        // Lengths in mm are divided by 1000 (e.g. 600 mm maximum thickness becomes 0.6 m); the
        // tilt in degrees and the minimum point count pass unchanged.
        return new Geometry.Tolerances
        {
            faceTolerance = settings.FastWallFaceToleranceMm / 1000.0,
            minThickness = settings.FastWallMinThicknessMm / 1000.0,
            maxThickness = settings.FastWallMaxThicknessMm / 1000.0,
            defaultThickness = settings.FastWallDefaultThicknessMm / 1000.0,
            maxGap = settings.FastWallMaxGapMm / 1000.0,
            maxLength = settings.FastWallMaxLengthMm / 1000.0,
            maxTiltDegrees = settings.FastWallMaxTiltDegrees,
            gapReadDepth = settings.FastWallGapReadDepthMm / 1000.0,
            clickClearance = settings.FastWallClickClearanceMm / 1000.0,
            faceMinPoints = settings.FastWallFaceMinPoints,
            seedRadius = settings.FastWallSeedRadiusMm / 1000.0,
            verticalGap = settings.FastWallVerticalGapMm / 1000.0,
            minFaceHeight = settings.FastWallMinFaceHeightMm / 1000.0
        };
    }

    /// <summary>A plan point at the cut height, in metres.</summary>
    private static Vector3D ToMetres(XYZ planPoint, double cut)
    {
        // Callers flatten the point first, so its Z becomes exactly the cut height: (10, 5, 0)
        // with cut 4 becomes (10, 5, 4) in model units before conversion.
        return global::DoorGeometry.PipeFitPicker.ToMetres(planPoint + new XYZ(0.0, 0.0, cut));
    }

    /// <summary>
    /// Names of every wall type, sorted with the default string comparer; duplicates are kept.
    /// </summary>
    internal static List<string> GetWallTypeNames(Document doc)
    {
        return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Select((WallType wallType) => wallType.Name).OrderBy((string name) => name)
            .ToList();
    }

    /// <summary>
    /// Level names ordered by elevation, lowest first.
    /// </summary>
    internal static List<string> GetLevelNames(Document doc)
    {
        return (from level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                orderby level.Elevation
                select level.Name).ToList();
    }

    /// <summary>
    /// Resolves a wall type by exact name. An empty name skips the search without a log line; an
    /// unmatched name is logged. Either way the fallback is the document's default wall type, then
    /// the first Basic type with a compound structure, and an error if there is neither.
    /// </summary>
    internal static WallType FindWallType(Document doc, string name)
    {
        List<WallType> list = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
        WallType wallType = ((name == "") ? null : list.FirstOrDefault((WallType wt) => wt.Name == name));
        if (wallType == null && name != "")
        {
            global::WindowGeometry.Log.Info("Walls: wall type '" + name + "' not found; the default is used");
        }

        wallType = wallType ?? (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.WallType)) as WallType) ?? list.FirstOrDefault((WallType wt) => wt.Kind == WallKind.Basic && wt.GetCompoundStructure() != null);
        if (wallType == null)
        {
            throw new global::App.Commands.UtilityException("The project has no wall type.");
        }

        return wallType;
    }

    /// <summary>
    /// Finds or makes a Basic wall type of the given width under typeName, trying "typeName (2)",
    /// "(3)" and so on while a name is taken. E.g. for 200 mm, if "Scan" is 250 mm wide and "Scan
    /// (2)" is 200 mm, "Scan (2)" is returned with an empty note; if "Scan (2)" were 250 mm too, a
    /// new "Scan (3)" would be made.
    /// </summary>
    internal static WallType GetOrCreateWallType(Document doc, WallType baseType, string typeName, double width, out string note)
    {
        List<WallType> wallTypes = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
        double widthTolerance = global::App.Commands.UnitConversion.ToInternalMillimeters(0.5);
        string name = typeName;
        // The lambda reads name, which is updated at the end of each pass, so every test looks up
        // the next candidate; an existing type counts as a match only if it is Basic and within
        // 0.5 mm of the width.
        for (int i = 2; wallTypes.FirstOrDefault((WallType wt) => wt.Name == name) is WallType wallType; i++)
        {
            if (wallType.Kind == WallKind.Basic && Math.Abs(wallType.Width - width) <= widthTolerance)
            {
                note = "";
                return wallType;
            }

            name = typeName + " (" + i + ")";
        }

        // A base type that is not Basic or has no compound structure cannot have its layers
        // resized, so the first Basic type with a structure is copied instead.
        if (baseType.Kind != WallKind.Basic || baseType.GetCompoundStructure() == null)
        {
            global::WindowGeometry.Log.Info("Walls: '" + baseType.Name + "' is not a basic wall; a basic one is copied");
            baseType = wallTypes.FirstOrDefault((WallType wt) => wt.Kind == WallKind.Basic && wt.GetCompoundStructure() != null) ?? throw new global::App.Commands.UtilityException("The project has no Basic Wall type to start from.");
        }

        // Duplicated under the first free name found by the loop.
        WallType newType = (WallType)baseType.Duplicate(name);
        CompoundStructure compoundStructure = newType.GetCompoundStructure();
        IList<CompoundStructureLayer> layers = compoundStructure.GetLayers();
        // Picks the layer to resize: structural layers first, then the widest; on a tie the lowest
        // index wins because the ordering is stable. E.g. finish 12 mm, structure 150 mm,
        // structure 200 mm gives index 2.
        int layerNo = Enumerable.Range(0, layers.Count).OrderByDescending((int i) => ((layers[i].Function == MaterialFunctionAssignment.Structure) ? 1 : 0)).ThenByDescending((int i) => layers[i].Width)
            .First();
        double otherLayersWidth = layers.Where((CompoundStructureLayer layer, int i) => i != layerNo).Sum((CompoundStructureLayer layer) => layer.Width);
        // If the chosen layer would keep at least 1 mm, it takes up the rest (target 250 mm with
        // 40 mm of other layers gives 210 mm); otherwise the whole structure is replaced by one
        // structural layer of the full width with that layer's material (target 30 mm with 40 mm
        // of other layers gives one 30 mm layer).
        if (width - otherLayersWidth >= global::App.Commands.UnitConversion.ToInternalMillimeters(1.0))
        {
            compoundStructure.SetLayerWidth(layerNo, width - otherLayersWidth);
        }
        else
        {
            compoundStructure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, width, layers[layerNo].MaterialId);
        }

        newType.SetCompoundStructure(compoundStructure);
        note = " (new, from '" + baseType.Name + "')";
        return newType;
    }

    /// <summary>The cut height of a view - the top of an active section box of a 3D view, or the view
    /// range's cut plane of a plan. Null otherwise.</summary>
    internal static double? GetCutPlaneElevation(Document doc, View view)
    {
        if (view is View3D view3D)
        {
            if (!view3D.IsSectionBoxActive)
            {
                return null;
            }

            BoundingBoxXYZ sectionBox = view3D.GetSectionBox();
            // Min and Max are in the box's own coordinates, so the top-centre point is transformed
            // into model coordinates before its Z is read.
            return sectionBox.Transform.OfPoint(new XYZ((sectionBox.Min.X + sectionBox.Max.X) / 2.0, (sectionBox.Min.Y + sectionBox.Max.Y) / 2.0, sectionBox.Max.Z)).Z;
        }

        if (view is ViewPlan viewPlan)
        {
            PlanViewRange viewRange = viewPlan.GetViewRange();
            // Uses the cut plane's own level, falling back to the view's level when the id does
            // not resolve to one.
            Level level = doc.GetElement(viewRange.GetLevelId(PlanViewPlane.CutPlane)) as Level ?? viewPlan.GenLevel;
            // Level elevation plus the cut offset, both in internal units: a level at 3.0 with
            // offset 4.0 gives 7.0; null when no level is found.
            double? result = ((level != null) ? (level.Elevation + viewRange.GetOffset(PlanViewPlane.CutPlane)) : null);
            return result;
        }

        // Other views give null, which PlaceWall rejects when the pick tool is used or the view
        // looks from above.
        return null;
    }

    /// <summary>The value snapped to a grid of the given step, or itself with none.</summary>
    internal static double Snap(double value, double step)
    {
        // The negated test also returns the value for a zero, negative or NaN step.
        if (!(step > 0.0))
        {
            return value;
        }

        // Math.Round rounds halves to even: 7.3 with step 0.5 gives 14.6 → 15 → 7.5, but 2.5 with
        // step 1 gives 2.
        return Math.Round(value / step) * step;
    }

    /// <summary>
    /// Drops Z so that ToMetres can set it to the cut height.
    /// </summary>
    private static XYZ Flatten(XYZ point)
    {
        return new XYZ(point.X, point.Y, 0.0);
    }
}
