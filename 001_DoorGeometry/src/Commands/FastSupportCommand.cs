/*
 * Runs an interactive loop that places support families under picked pipes, ducts or cable trays
 * until the user presses Esc. ExecuteCore collects the dialog options, the 3D view used for
 * measuring and any visible point clouds, then hands each pick to MakeSupport. MakeSupport builds
 * the runs, checks that they are parallel, measures the free height at each leg or rod, then gets
 * or creates the family symbol and places one instance. The first failing step returns a message,
 * which is shown to the user while the loop goes on. The outcome is Succeeded only if at least one
 * support was placed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using Framing;
using WindowGeometry;

namespace Commands;

/// <summary>
/// FastSupport: places a support under a pipe, duct or cable tray, or under a bundle of parallel runs.
/// The free height is measured down to the floor or up to the structure above, in the model and in
/// the visible point clouds.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FastSupportCommand : RevitCommandBase
{
    private const string CommandName = "FastSupport";

    // The runs of a bundle must be parallel within 5°.
    private static readonly double MeasureMaxAngleCosine = Math.Cos(5.0 * Math.PI / 180.0);

    protected override Result ExecuteCore(UIApplication app)
    {
        var uiDocument = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        var document = uiDocument.Document;
        var view = uiDocument.ActiveView;
        // ResolveView3D returns null only when the document has no non-template, non-perspective
        // 3D view; then the command stops before any dialog opens.
        var view3D = ResolveView3D(document, view) ?? throw new UtilityException(
            "The project has no 3D view: open one (Default 3D View), then press FastSupport again.");

        var settings = FitSettings.Load();
        var options = SupportDialog.Prompt(app.MainWindowHandle, settings);
        if (options is null)
        {
            return Result.Cancelled;
        }

        var family = options.GetSelectedSupport();
        var hasParallelRuns = options.IsBundleChecked();
        // Clouds stay null when the option is unchecked, and MakeSupport passes that null on to
        // the height search.
        var clouds = options.IsCloudChecked() ? PipeFitPicker.GetPointCloudInstances(document, uiDocument.ActiveView) : null;
        var workflow = "{0}: '{1}' ({2}, {3}){4}{5}; structure found in the model{6} through view '{7}'";
        Log.Info(string.Format(workflow,
            CommandName, family.Name, family.Shape, family.Style, hasParallelRuns ? ", several runs" : string.Empty,
            options.IsTopPlateChecked() ? string.Empty : ", no top plate",
            clouds?.Count > 0 ? $" and {clouds.Count} point cloud(s)" : string.Empty,
            view3D.Name));

        // In bundle mode the filter ignores the family shape and accepts any pipe, duct or tray;
        // the shape only restricts single picks.
        var hostFilter = new SupportElementFilter(family.Shape, hasParallelRuns);
        var route = hasParallelRuns
            ? "the pipes, ducts or trays of the bundle"
            : family.Shape == ClampStyle.Round ? "a pipe or round duct" : "a rectangular duct or cable tray";
        var supportsMade = 0;
        // Holds the running count and the last summary, and is put in front of the next pick
        // prompt so the user sees progress.
        var prompt = string.Empty;
        while (true)
        {
            List<Reference> picks;
            try
            {
                picks = hasParallelRuns
                    ? uiDocument.Selection.PickObjects(ObjectType.Element, hostFilter,
                        $"{prompt}{CommandName} · {family.Name}: click {route} (the support goes at the first click), then Finish (Esc to stop)").ToList()
                    : new List<Reference>
                    {
                        uiDocument.Selection.PickObject(ObjectType.Element, hostFilter,
                            $"{prompt}{CommandName} · {family.Name}: click {route} where the support goes (Esc to finish)"),
                    };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                break;
            }

            // Finish with nothing picked in bundle mode also ends the loop.
            if (picks.Count == 0)
            {
                break;
            }

            var result = MakeSupport(document, view3D, clouds, family, options, picks, out var summary);
            if (result is null)
            {
                // A null result means success, and only successes are counted; refused supports
                // show a dialog and the loop asks for the next pick.
                supportsMade++;
                prompt = $"{supportsMade} made ({summary}). ";
            }
            else
            {
                Log.Info("Message to the user: " + result);
                TaskDialog.Show(CommandName, result);
            }
        }

        Log.Info($"{CommandName}: {supportsMade} support(s) made");
        // A session with only refused or cancelled picks reports Cancelled.
        return supportsMade > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Makes one support and returns null, or returns the reason it could not be made. The free
    /// height at every point of the support is measured before anything is placed, so a support
    /// without room is never committed. One transaction, so Undo takes the support back.
    /// </summary>
    private static string? MakeSupport(
        Document document,
        View3D view3D,
        List<PointCloudInstance>? clouds,
        HangerType family,
        SupportDialog options,
        List<Reference> hostReferences,
        out string? summary)
    {
        summary = null;
        var hangsFromAbove = family.Style == BundleKind.Hanging;
        var alignedRoutes = new List<SizedMepCurve>();
        try
        {
            // The first pick fixes the support position: its run is built at the clicked point,
            // and each later run is built at this run's origin.
            var first = SupportBuilder.BuildRun(document, (MEPCurve)document.GetElement(hostReferences[0]), hostReferences[0].GlobalPoint);
            alignedRoutes.Add(first);
            foreach (var reference in hostReferences.Skip(1))
            {
                var carrier = (MEPCurve)document.GetElement(reference);
                // A run already in the list is skipped, including a second click on the first run.
                if (alignedRoutes.Any(held => held.Curve.Id == carrier.Id))
                {
                    continue;
                }

                var other = SupportBuilder.BuildRun(document, carrier, first.Origin);
                // With unit directions the dot product is the
                // cosine of the angle between the runs.
                if (Math.Abs(other.Direction.DotProduct(first.Direction)) < MeasureMaxAngleCosine)
                {
                    return $"The runs of a bundle must be parallel (within 5°): {FastSupportRouteNoun(other)} {RevitHelpers.GetIdValue(carrier.Id)} is not.";
                }

                alignedRoutes.Add(other);
            }
        }
        catch (UtilityException refused)
        {
            return refused.Message;
        }

        var assembly = SupportBuilder.BuildSupportAssembly(
            family, alignedRoutes, options.IsUBoltChecked(), options.IsTopPlateChecked(), options.GetSteelKind());
        var ray = alignedRoutes[0];
        // Each knot is a pair: [0] is the distance across the run (Across), [1] is
        // the vertical offset from the run origin.
        var knots = hangsFromAbove ? assembly.RodLengths : assembly.PostHeights;
        var knotNames = hangsFromAbove ? assembly.GetRodLengthLabels() : assembly.GetPostHeightLabels();
        var heights = new Dictionary<string, double>();
        var knotReports = new List<string>();
        for (var knotIndex = 0; knotIndex < knots.Count; knotIndex++)
        {
            var knot = knots[knotIndex];
            // For a knot of (100, -50) the probe is 100 units along Across from the run origin, at
            // 50 units below the origin's height.
            var along = ray.Origin + (ray.Across * knot[0]);
            var verticalProbe = new XYZ(along.X, along.Y, ray.Origin.Z + knot[1]);
            var ceiling = SupportBuilder.FindSurfaceHeight(
                document, view3D, verticalProbe, hangsFromAbove, clouds, UnitConversion.ToInternalMillimeters(60), out var surface);
            if (ceiling is null)
            {
                return hangsFromAbove
                    ? "No structure was found above this support within 20 m (floor, roof or beam in the model, or a surface in the point cloud). Model the slab or roof, or show the point cloud above it."
                    : "No floor was found below this support within 20 m. Model the floor, or show the point cloud under it.";
            }

            // Standing clearance also deducts a fixed 10 mm (10/304.8 feet). For a probe 65 mm
            // above the floor this gives 55 mm, below the 60 mm minimum, so the support is
            // refused.
            var clearance = hangsFromAbove ? ceiling.Value - verticalProbe.Z : verticalProbe.Z - ceiling.Value - (10.0 / 304.8);
            if (clearance < UnitConversion.ToInternalMillimeters(hangsFromAbove ? 20 : 60))
            {
                return string.Format("Only {0} between this support and the {1}: no room for it.",
                    LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(clearance), "0"),
                    hangsFromAbove ? "structure above" : "floor");
            }

            // Heights are keyed by label, so a repeated label keeps only its last clearance. This
            // dictionary drives both the placed instance and the summary.
            heights[knotNames[knotIndex]] = clearance;
            knotReports.Add(string.Format("{0} {1:0} mm ({2})", knotNames[knotIndex], UnitConversion.FromInternalMillimeters(clearance), surface));
        }

        var ends = string.Join(", ", alignedRoutes.Select(run =>
            string.Format("{0} {1} {2}", FastSupportRouteNoun(run), RevitHelpers.GetIdValue(run.Curve.Id), run.GetSizeLabel())));
        Log.Info($"{CommandName}: {ends} at {BeamSectionHelpers.FormatPointMm(ray.Origin)}: {string.Join("; ", knotReports)}");
        FamilySymbol symbol;
        try
        {
            symbol = RevitFamilyBuilder.GetOrCreateFamilySymbol(document, assembly, out _);
        }
        catch (Exception failure) when (failure is not UtilityException && failure is not OutOfMemoryException)
        {
            Log.LogError(failure, "FastSupport family");
            return "The support's family could not be made: " + failure.Message;
        }

        // The summary is set only once the family exists, so ExecuteCore reads it only for a
        // support that is about to be placed.
        summary = SupportBuilder.DescribeComponents(assembly, heights.Values.ToList());
        var comment = $"{CommandName}: {family.Name} for {ends}; {summary}";
        // Placement runs in its own transaction after all checks have passed, so a refusal leaves
        // nothing to roll back.
        using var transaction = new Transaction(document, "TormeTia: FastSupport");
        transaction.Start();
        var instance = RevitFamilyBuilder.PlaceInstance(document, symbol, ray, heights, comment);
        transaction.Commit();
        Log.Info($"{CommandName}: support {RevitHelpers.GetIdValue(instance.Id)} '{assembly.Description}': {summary}");
        return null;
    }

    private static string FastSupportRouteNoun(SizedMepCurve route)
    {
        if (route.Curve is Autodesk.Revit.DB.Plumbing.Pipe)
        {
            return "pipe";
        }

        // Any non-pipe run that is not a duct is named a cable tray, which matches what the
        // selection filter lets through.
        return route.IsDuct ? "duct" : "cable tray";
    }

    /// <summary>
    /// The 3D view used to find the structure: among the views that are neither templates nor
    /// perspective, one without a section box ("{3D}" first); else the active view if it is a 3D
    /// view; else any of those views.
    /// </summary>
    private static View3D? ResolveView3D(Document document, View active)
    {
        var candidates = new FilteredElementCollector(document)
            .OfClass(typeof(View3D))
            .Cast<View3D>()
            .Where(view => !view.IsTemplate && !view.IsPerspective)
            .ToList();
        // Views without a section box come first, with "{3D}" ahead of the others. Failing that,
        // the active view is used if it is 3D, and last of all any candidate, even one with a
        // section box.
        return candidates
                   .Where(view => !view.IsSectionBoxActive)
                   .OrderBy(view => view.Name == "{3D}" ? 0 : 1)
                   .FirstOrDefault()
               ?? active as View3D
               ?? candidates.FirstOrDefault();
    }

    private sealed class SupportElementFilter : ISelectionFilter
    {
        private readonly ClampStyle shape;
        private readonly bool acceptsBundle;

        public SupportElementFilter(ClampStyle shape, bool acceptsBundle)
        {
            this.shape = shape;
            this.acceptsBundle = acceptsBundle;
        }

        /// <summary>
        /// Keeps the picks to the run types the chosen family can carry, so MakeSupport's MEPCurve
        /// casts meet only these elements.
        /// </summary>
        public bool AllowElement(Element element)
        {
            if (acceptsBundle)
            {
                return element is Autodesk.Revit.DB.Plumbing.Pipe
                    || element is Autodesk.Revit.DB.Mechanical.Duct
                    || element is Autodesk.Revit.DB.Electrical.CableTray;
            }

            if (shape == ClampStyle.Round)
            {
                return element is Autodesk.Revit.DB.Plumbing.Pipe
                    || (element is Autodesk.Revit.DB.Mechanical.Duct roundDuct && SupportBuilder.IsRoundSection(roundDuct));
            }

            return element is Autodesk.Revit.DB.Electrical.CableTray
                || (element is Autodesk.Revit.DB.Mechanical.Duct duct && !SupportBuilder.IsRoundSection(duct));
        }

        /// <summary>
        /// Every reference on an accepted element is allowed; only the element type is checked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}
