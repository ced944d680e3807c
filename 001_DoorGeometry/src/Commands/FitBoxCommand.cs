using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DoorGeometry;
using Framing;
using TormeTia.Core.Fitting;
using TormeTia.Core.Geometry;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using RectFitOptions = Geometry.RectFitOptions;
using RectFitResult = Geometry.RectFitResult;
using RectFitter = Geometry.RectFitter;

namespace Commands;

/// <summary>
/// Fits a box to the point cloud, starting from the four clicked corners of one of
/// its faces.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FitBoxCommand : RevitCommandBase
{
    private const string Caption = "Fit Box";

    /// <summary>
    /// Picks the four corners of a face and a fifth point for the third size, measures the box and
    /// places a type of the box family of that size; the next box follows until Esc.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        FitSettings settings = FitSettings.Load();
        List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uidoc.ActiveView);
        if (clouds.Count == 0)
            throw new UtilityException(Caption + ": this view shows no point cloud.");
        CategoryDescriptor family = FindFamily(settings.LastBoxFamilyName, name => string.Equals(name, "Box", StringComparison.OrdinalIgnoreCase));
        PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
        double step = RoundStep(doc, settings);
        SurfacePreview? pb = OpenPreview(doc);
        try
        {
            using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings))
            {
                while (true)
                {
                    XYZ[] corners = new XYZ[4];
                    for (int i = 0; i < 4; i++)
                    {
                        corners[i] = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, Caption + "  ·  " + Prompts[i] + " (Esc to stop)", i + 1, session);
                        UpdatePreview(pb, uidoc, corners.Take(i + 1).ToList(), corners.Take(i + 1).ToArray(), null);
                    }
                    XYZ fifthClick = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, Caption + "  ·  Click the box's other side, or the wall it stands on (Esc to stop)", 5, session);
                    BoxShape box = Measure(corners, fifthClick, sampler, settings, step);
                    UpdatePreview(pb, uidoc, box.Outline, corners, fifthClick);
                    // The dialog: W, D, H, the family and its own category and name; Cancel skips this box.
                    BoxSizeDialog dialog = new BoxSizeDialog(doc, settings, family, box.Width, box.Depth, box.Height);
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = app.MainWindowHandle;
                    dialog.ShowDialog();
                    if (dialog.GetChoice() != TormeTia.Revit.Views.BoxDialogChoice.Apply)
                        continue;
                    family = dialog.GetSelectedFamily();
                    box.Width = dialog.GetWidth();
                    box.Depth = dialog.GetDepth();
                    box.Height = dialog.GetHeight();
                    FamilyOptions options = dialog.GetSettings();
                    settings.BoxUseCategory = options.CategoryEnabled;
                    settings.BoxCategory = options.CategoryId;
                    settings.BoxUseName = options.FamilyEnabled;
                    settings.BoxFamilyName = options.FamilyName;
                    Place(doc, family, Caption, string.Format("{0} x {1} x {2}", LengthUnits.FormatLength(Math.Round(ToMillimeters(box.Width))),
                            LengthUnits.FormatLength(Math.Round(ToMillimeters(box.Depth))), LengthUnits.FormatLength(Math.Round(ToMillimeters(box.Height)))),
                        new Dictionary<string, double> { { settings.BoxWidthParameter, box.Width }, { settings.BoxDepthParameter, box.Depth }, { settings.BoxHeightParameter, box.Height } },
                        box.Location, box.Angle);
                    settings.LastBoxFamilyName = family.GetName();
                    settings.Save();
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Result.Succeeded;
        }
        finally
        {
            if (pb != null)
            {
                pb.Close();
                SurfacePreview.RestoreView(uidoc);
            }
        }
    }

    /// <summary>A measured box in internal units: its bottom centre, its turn about Z (W along the turned X), W, D, H, and its edges for the preview.</summary>
    internal sealed class BoxShape
    {
        public XYZ Location = XYZ.Zero;
        public double Angle;
        public double Width;
        public double Depth;
        public double Height;
        public List<XYZ> Outline = new List<XYZ>();
    }

    /// <summary>
    /// The box from the four corners of a face (any order) and the fifth click: the third size runs
    /// along the face's normal to the fifth click. With the scan (Settings > Box > Face), the face's
    /// sizes and the third size come from TormeTia.Core's RectFitter, else from the clicks. Sizes
    /// are rounded to the step (0 keeps them). A side face gives W (its level edge), H and D; a top
    /// or underside W, D and H along its normal.
    /// </summary>
    internal static BoxShape Measure(XYZ[] corners, XYZ fifthClick, PointSampler sampler, FitSettings settings, double step)
    {
        XYZ centre = (corners[0] + corners[1] + corners[2] + corners[3]) / 4.0;
        // The corners are put in order around the centre, in the plane of the first corner and the
        // one that spans the most area with it.
        XYZ first = corners[0] - centre;
        XYZ normal = corners.Skip(1).Select(c => first.CrossProduct(c - centre)).OrderByDescending(v => v.GetLength()).First().Normalize();
        XYZ u = first.Normalize();
        XYZ v = normal.CrossProduct(u);
        XYZ[] o = corners.OrderBy(c => Math.Atan2((c - centre).DotProduct(v), (c - centre).DotProduct(u))).ToArray();
        XYZ edge1 = ((o[1] - o[0]) + (o[2] - o[3])) / 2.0;
        XYZ edge2 = ((o[3] - o[0]) + (o[2] - o[1])) / 2.0;
        double size1 = edge1.GetLength();
        double size2 = edge2.GetLength();
        double third = (fifthClick - centre).DotProduct(normal);
        if (third < 0)
        {
            normal = normal.Negate();
            third = -third;
        }
        if (settings.BoxFaceMode != "Clicks")
        {
            Vector3D a = PipeFitPicker.ToMetres(centre);
            Vector3D b = PipeFitPicker.ToMetres(centre + normal * third);
            RectFitResult fit = RectFitter.FitRectangle(r => sampler(a, b, r), a, b, RectFitOptions.Create());
            if (fit.IsOk)
            {
                XYZ across = new XYZ(fit.Profile.WidthDirection[0], fit.Profile.WidthDirection[1], fit.Profile.WidthDirection[2]);
                bool swapped = Math.Abs(across.DotProduct(edge1.Normalize())) < Math.Abs(across.DotProduct(edge2.Normalize()));
                size1 = UnitConversion.ToInternalMeters(swapped ? fit.Profile.Height : fit.Profile.Width);
                size2 = UnitConversion.ToInternalMeters(swapped ? fit.Profile.Width : fit.Profile.Height);
                third = UnitConversion.ToInternalMeters(new Vector3D(fit.Profile.End[0] - fit.Profile.Start[0], fit.Profile.End[1] - fit.Profile.Start[1], fit.Profile.End[2] - fit.Profile.Start[2]).Length());
            }
            else if (settings.BoxFaceMode == "Scan")
                throw new UtilityException(Caption + ": the scan does not show the box (" + string.Join(", ", fit.Reasons) + "). Click just inside the face's edges.");
            else
                Log.Info(Caption + ": the scan does not show the box (" + string.Join(", ", fit.Reasons) + "); the clicks are used");
        }
        BoxShape box = new BoxShape();
        XYZ level;
        if (Math.Abs(normal.Z) >= 0.7)
        {
            // A top or underside: H runs along the normal, W along the face's first edge.
            box.Width = Round(size1, step);
            box.Depth = Round(size2, step);
            box.Height = Round(third, step);
            level = new XYZ(edge1.X, edge1.Y, 0);
        }
        else
        {
            // A side: W is its more level edge, D runs along the normal.
            bool firstLevel = Math.Abs(edge1.Normalize().Z) <= Math.Abs(edge2.Normalize().Z);
            box.Width = Round(firstLevel ? size1 : size2, step);
            box.Height = Round(firstLevel ? size2 : size1, step);
            box.Depth = Round(third, step);
            level = firstLevel ? new XYZ(edge1.X, edge1.Y, 0) : new XYZ(edge2.X, edge2.Y, 0);
        }
        double angle = Math.Atan2(level.Y, level.X);
        // A box within the snap angle of the model's X/Y axes is turned onto them.
        double quarter = Math.Round(angle / (Math.PI / 2)) * (Math.PI / 2);
        box.Angle = Math.Abs(angle - quarter) <= settings.BoxSnapAngleDegrees * Math.PI / 180.0 ? quarter : angle;
        XYZ middle = centre + normal * (third / 2.0);
        double bottom = Math.Abs(normal.Z) >= 0.7 ? Math.Min(centre.Z, centre.Z + normal.Z * third) : middle.Z - box.Height / 2.0;
        box.Location = new XYZ(middle.X, middle.Y, bottom);
        XYZ[] back = o.Select(c => c + normal * third).ToArray();
        box.Outline = new List<XYZ> { o[0], o[1], o[2], o[3], o[0], back[0], back[1], o[1], back[1], back[2], o[2], back[2], back[3], o[3], back[3], back[0] };
        return box;
    }

    /// <summary>The rounding step of Settings > Box in internal units: inches in a project that shows them.</summary>
    internal static double RoundStep(Document doc, FitSettings settings) => UnitConversion.IsImperialDocument(doc)
        ? UnitConversion.ToInternalInches(settings.BoxRoundStepInches) : UnitConversion.ToInternalMillimeters(settings.BoxRoundStepMm);

    private static double Round(double size, double step) => step > 0 ? Math.Max(step, Math.Round(size / step) * step) : size;

    /// <summary>The preview is optional: without DirectContext3D the tool works without it.</summary>
    internal static SurfacePreview? OpenPreview(Document doc)
    {
        try
        {
            return SurfacePreview.Open(doc);
        }
        catch (Exception ex)
        {
            Log.Warn("Box preview not available: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The add-in's family used last, else the first whose name matches; refused when the add-in
    /// has none.
    /// </summary>
    internal static CategoryDescriptor FindFamily(string lastName, Func<string, bool> match)
    {
        IList<CategoryDescriptor> families = FamilyLoader.LoadAllFamilies();
        return families.FirstOrDefault(f => f.GetName() == lastName) ?? families.FirstOrDefault(f => match(f.GetName()))
            ?? throw new UtilityException("The add-in's box families are missing in " + FamilyLoader.GetFamiliesFolder() + ". Reinstall the add-in.");
    }

    /// <summary>
    /// Loads the family when needed and places a type of it with the sizes (internal units, by
    /// parameter name) at the bottom centre, turned about Z, on the level below; one Undo.
    /// </summary>
    internal static ElementId Place(Document doc, CategoryDescriptor descriptor, string caption, string typeName, IDictionary<string, double> sizes, XYZ location, double angle)
    {
        FamilyLoader.PrepareFamilyCopy(doc, descriptor);
        FamilyInstance instance;
        using (Transaction transaction = new Transaction(doc, "TormeTia: " + caption))
        {
            transaction.Start();
            try
            {
                Family family = FamilyLoader.GetOrLoadFamily(doc, descriptor);
                FamilySymbol symbol = FamilySymbolPlacer.GetOrCreateSymbol(doc, family, typeName, sizes, out Dictionary<string, double> skipped);
                if (skipped.Count > 0)
                    throw new UtilityException("The family '" + family.Name + "' has no parameter '" + string.Join("', '", skipped.Keys) + "' (Settings > Box). Nothing was created.");
                instance = doc.Create.NewFamilyInstance(location, symbol, LevelFinder.FindLevelByElevation(doc, location.Z), StructuralType.NonStructural);
                if (Math.Abs(angle) > 1e-9)
                    ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateBound(location, location + XYZ.BasisZ), angle);
            }
            catch (UtilityException)
            {
                transaction.RollBack();
                throw;
            }
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new UtilityException("Revit did not accept the box.");
        }
        Log.Info(caption + ": '" + descriptor.GetName() + "' " + typeName + " placed, id " + instance.Id.Value);
        return instance.Id;
    }

    /// <summary>
    /// Does nothing when no preview exists; otherwise updates it and then refreshes the view.
    /// </summary>
    private static void UpdatePreview(SurfacePreview? pb, UIDocument uidoc, IList<XYZ> edges, XYZ[] corners, XYZ? fifthClick)
    {
        if (pb == null) return;
        pb.Update(edges, corners, fifthClick);
        SurfacePreview.Refresh(uidoc);
    }

    private static double ToMillimeters(double feet) => UnitConversion.FromInternalMillimeters(feet);

    /// <summary>
    /// One prompt for each of the four corner clicks, in click order; any face of the box may be
    /// used, including top or underside.
    /// </summary>
    private static readonly string[] Prompts =
    {
        "Click corner 1 of a FACE of the box (a side, or its underside / top)",
        "Click corner 2 of the face",
        "Click corner 3 of the face",
        "Click corner 4 of the face"
    };
}

/// <summary>Fits a cylindrical box to the point cloud.</summary>
[Transaction(TransactionMode.Manual)]
public class CylinderBoxCommand : RevitCommandBase
{
    private const string Caption = "Cylindrical Box";
    /// <summary>
    /// Number of faces used to approximate the cylinder.
    /// </summary>
    private const int Faces = 72;

    /// <summary>
    /// Picks the round face near its middle, its edge and the box's other end, measures the upright
    /// cylinder and places a type of the round family of that size; the next box follows until Esc.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        FitSettings settings = FitSettings.Load();
        List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uidoc.ActiveView);
        if (clouds.Count == 0)
            throw new UtilityException(Caption + ": this view shows no point cloud.");
        CategoryDescriptor family = FitBoxCommand.FindFamily(settings.LastCylBoxFamilyName, FamilyLoader.MatchesShapeKeyword);
        PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
        double step = FitBoxCommand.RoundStep(doc, settings);
        SurfacePreview? pc = FitBoxCommand.OpenPreview(doc);
        try
        {
            using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uidoc, clouds, settings))
            {
                while (true)
                {
                    XYZ centre = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, Caption + "  ·  Click the round face near its middle (Esc to stop)", 1, session);
                    XYZ edge = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, Caption + "  ·  Click the circle's edge (Esc to stop)", 2, session);
                    UpdatePreview(pc, uidoc, Circle(centre, Math.Sqrt(Math.Pow(edge.X - centre.X, 2) + Math.Pow(edge.Y - centre.Y, 2))), new List<XYZ>());
                    XYZ end = PipeFitPicker.PickFitPoint(uidoc, clouds, settings, Caption + "  ·  Click the box's other end (its side, or the ceiling / floor beyond) (Esc to stop)", 3, session);
                    FitBoxCommand.BoxShape box = Measure(centre, edge, end, sampler, step);
                    UpdatePreview(pc, uidoc, Circle(box.Location, box.Width / 2.0), Circle(box.Location + XYZ.BasisZ * box.Height, box.Width / 2.0));
                    // The dialog: D, H and the round family; Cancel skips this box.
                    FamilyBoxDialog dialog = new FamilyBoxDialog(doc, settings, family, box.Width, box.Height);
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = app.MainWindowHandle;
                    dialog.ShowDialog();
                    if (dialog.Choice != TormeTia.Revit.Views.BoxDialogChoice.Apply)
                        continue;
                    family = dialog.SelectedFamily;
                    box.Width = box.Depth = dialog.Width;
                    box.Height = dialog.Height;
                    settings.CylBoxUseCategory = dialog.SelectedType.CategoryEnabled;
                    settings.CylBoxCategory = dialog.SelectedType.CategoryId;
                    settings.CylBoxUseName = dialog.SelectedType.FamilyEnabled;
                    settings.CylBoxFamilyName = dialog.SelectedType.FamilyName;
                    FitBoxCommand.Place(doc, family, Caption, string.Format("D {0} x {1}", LengthUnits.FormatLength(Math.Round(ToMillimeters(box.Width))), LengthUnits.FormatLength(Math.Round(ToMillimeters(box.Height)))),
                        Sizes(doc, family, settings, box), box.Location, 0);
                    settings.LastCylBoxFamilyName = family.GetName();
                    settings.Save();
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Result.Succeeded;
        }
        finally
        {
            if (pc != null)
            {
                pc.Close();
                SurfacePreview.RestoreView(uidoc);
            }
        }
    }

    /// <summary>
    /// The upright cylinder from the clicks: the axis through the first, the radius out to the
    /// second, the height to the third. The circle snaps to the edge the scan shows within 15 mm
    /// (TormeTia.Core's CircleFit2D on the side's points); D and H are rounded to the step.
    /// Width holds D, Location the bottom centre.
    /// </summary>
    internal static FitBoxCommand.BoxShape Measure(XYZ centre, XYZ edge, XYZ end, PointSampler sampler, double step)
    {
        double snap = UnitConversion.ToInternalMillimeters(15);
        double radius = Math.Sqrt(Math.Pow(edge.X - centre.X, 2) + Math.Pow(edge.Y - centre.Y, 2));
        XYZ axis = centre;
        List<Vec2> side = sampler(PipeFitPicker.ToMetres(centre), PipeFitPicker.ToMetres(new XYZ(centre.X, centre.Y, end.Z)), UnitConversion.FromInternalMeters(radius + snap))
            .Select(PipeFitPicker.ToModel)
            // The side's points only: those of the clicked round face (within the snap of its plane) are not its edge.
            .Where(p => Math.Abs(p.Z - centre.Z) > snap && Math.Abs(Math.Sqrt(Math.Pow(p.X - centre.X, 2) + Math.Pow(p.Y - centre.Y, 2)) - radius) <= snap)
            .Select(p => new Vec2(p.X, p.Y)).ToList();
        if (side.Count >= 3)
        {
            try
            {
                CircleFitResult fit = CircleFit2D.FitRobust(side, UnitConversion.ToInternalMillimeters(5), 500, 1, radius + snap);
                if (Math.Abs(fit.Circle.R - radius) <= snap)
                {
                    radius = fit.Circle.R;
                    axis = new XYZ(fit.Circle.Cx, fit.Circle.Cy, centre.Z);
                }
            }
            catch (InvalidOperationException ex)
            {
                Log.Info(Caption + ": no edge in the scan (" + ex.Message + "); the click is used");
            }
        }
        FitBoxCommand.BoxShape box = new FitBoxCommand.BoxShape();
        box.Width = step > 0 ? Math.Max(step, Math.Round(2 * radius / step) * step) : 2 * radius;
        box.Depth = box.Width;
        box.Height = step > 0 ? Math.Max(step, Math.Round(Math.Abs(end.Z - centre.Z) / step) * step) : Math.Abs(end.Z - centre.Z);
        box.Location = new XYZ(axis.X, axis.Y, Math.Min(centre.Z, end.Z));
        return box;
    }

    /// <summary>
    /// The size parameters of the round family: those of Settings > Box, else found by name (D,
    /// Diameter; or R, Radius with half the diameter; H, Height).
    /// </summary>
    private static Dictionary<string, double> Sizes(Document doc, CategoryDescriptor descriptor, FitSettings settings, FitBoxCommand.BoxShape box)
    {
        Family family = FamilyLoader.FindFamilyByName(doc, descriptor.GetName());
        FamilySymbol symbol = family?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
        string Find(params string[] names) => names.FirstOrDefault(n => symbol?.LookupParameter(n) != null) ?? names[0];
        Dictionary<string, double> sizes = new Dictionary<string, double>();
        string diameter = settings.CylBoxDiameterParameter != "" ? settings.CylBoxDiameterParameter : Find("D", "Diameter", "R", "Radius");
        sizes[diameter] = diameter == "R" || diameter == "Radius" ? box.Width / 2.0 : box.Width;
        sizes[settings.CylBoxHeightParameter != "" ? settings.CylBoxHeightParameter : Find("H", "Height")] = box.Height;
        return sizes;
    }

    /// <summary>The circle of the preview, closed, in the level plane through the centre.</summary>
    private static List<XYZ> Circle(XYZ centre, double radius) => Enumerable.Range(0, Faces + 1)
        .Select(i => centre + new XYZ(Math.Cos(2 * Math.PI * i / Faces), Math.Sin(2 * Math.PI * i / Faces), 0) * radius).ToList();

    /// <summary>
    /// Skips the refresh when no preview exists.
    /// </summary>
    private static void UpdatePreview(SurfacePreview? pc, UIDocument uidoc, List<XYZ> eyelineBasePts,
        List<XYZ> eyelineHeightPts)
    {
        if (pc == null) return;
        pc.Update(eyelineBasePts, eyelineHeightPts);
        SurfacePreview.Refresh(uidoc);
    }

    private static double ToMillimeters(double feet) => UnitConversion.FromInternalMillimeters(feet);
}
