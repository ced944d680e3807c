/*
 * Builds Revit family files for door and window parts and caches them on disk in a folder per
 * Revit version. BuildPartFamilies walks the part names, builds each missing file either as a
 * parametric box extrusion or as a flat detail rectangle, and returns each part's file path by
 * name. BuildDoorBaseFamily then loads those files into one template document and saves it as the
 * shared base. Both part builders drive geometry with parameters such as X0 and DX, which move
 * reference planes away from pinned anchors through labelled dimensions. Each builder also runs a
 * flex test in a rolled-back transaction and saves only after that test. The subcategory and line
 * style helpers, and NestSymbolsFamily, which draws a separate family through a caller's action
 * and places it in a door document, work on documents the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using WindowGeometry;
using Document = Autodesk.Revit.DB.Document;

namespace DoorGeometry;

internal static class DoorFamilyBuilder3
{
    /// <summary>
    /// Millimetres between the pinned origin planes and a box at rest. X0 and Y0 default to this
    /// value, so with the origin planes at -1000 mm, a default offset of 1000 mm puts the box's
    /// near edges at 0.
    /// </summary>
    public const double OriginOffset = 1000d;
    /// <summary>
    /// Version number in the door base and door part file names, as in FP_DoorBase.v4.rfa. The
    /// caches look files up by name, so a new number leaves old files unused and builds fresh ones.
    /// </summary>
    public const int DoorBaseVersion = 4;
    /// <summary>
    /// Version number in the window part file names.
    /// </summary>
    public const int PartFamilyVersion = 4;

    /// <summary>The sill and hood subcategory name.</summary>
    public const string SillAndHoodName = "Sill and Hood";

    /// <summary>The swing arc subcategory name.</summary>
    public const string SwingArcName = "Swing Arc";
    /// <summary>
    /// Door parts in build order. Void becomes a void extrusion, Plan2D a 2D detail rectangle, and
    /// every other name a solid box.
    /// </summary>
    public static readonly string[] BoxPartNames = ["Frame", "Panel", "Glass", "Louver", "Hardware", "Trim", "Void", "Plan2D"];
    /// <summary>
    /// Window parts. Neither Void nor Plan2D is among them, so every window part is a solid box.
    /// </summary>
    public static readonly string[] WallBoxPartNames = ["Frame", "Panel", "Glass", "GlassLine", "Louver", "Hardware", "Trim"];

    /// <summary>
    ///     Style a door subcategory: a thin projection and cut line, a grey line for a fixed part and a dashed
    ///     projection line for an operable one.
    ///     Best effort: a failed style is logged, never fatal.
    /// </summary>
    public static void ApplyLineStyle(Document document, Category category, bool operable)
    {
        try
        {
            category.SetLineWeight(1, GraphicsStyleType.Projection);
            // A null cut weight means the category has no cut style, so only categories that
            // already carry one get the thin cut line.
            if (category.GetLineWeight(GraphicsStyleType.Cut) != null)
            {
                category.SetLineWeight(1, GraphicsStyleType.Cut);
            }

            // A fixed part ends here with a grey line and keeps its current pattern; only operable
            // parts get the dash.
            if (!operable)
            {
                category.LineColor = new Color(160, 160, 160);
                return;
            }

            // An existing pattern named Dash is reused whatever its segments; otherwise one is
            // made of 2.5 mm dashes and 1.5 mm gaps.
            LinePatternElement dashPattern = LinePatternElement.GetLinePatternElementByName(document, "Dash");
            if (dashPattern == null)
            {
                LinePattern pattern = new("Dash");
                pattern.SetSegments(
                    [
                        new LinePatternSegment(LinePatternSegmentType.Dash, UnitConversion.ToInternalMillimeters(2.5)),
                        new LinePatternSegment(LinePatternSegmentType.Space, UnitConversion.ToInternalMillimeters(1.5))
                    ]
                );
                dashPattern = LinePatternElement.Create(document, pattern);
            }

            // Only the projection pattern is set; cut lines keep theirs.
            category.SetLinePatternId(dashPattern.Id, GraphicsStyleType.Projection);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure, such as a style call the category rejects, is only logged; the filter
            // lets OutOfMemoryException alone propagate.
            Log.Warn($"Fast Door: subcategory '{category.Name}' style not set: {ex.Message}");
        }
    }

    /// <summary>
    ///     Get, or create, a subcategory of the category the family belongs to. Null when the family
    ///     has no category.
    /// </summary>
    public static Category GetOrCreateSubcategory(Document document, string name, bool operable)
    {
        Category parent = document.OwnerFamily.FamilyCategory;
        Category subcategory = parent?.SubCategories.Cast<Category>().FirstOrDefault(candidate => candidate.Name == name);
        // An existing subcategory is returned as found, so the operable flag and the line style
        // only reach one made here.
        if (subcategory != null || parent == null)
        {
            return subcategory;
        }

        subcategory = document.Settings.Categories.NewSubcategory(parent, name);
        ApplyLineStyle(document, subcategory, operable);
        return subcategory;
    }

    /// <summary>The folder of the cached part families for the running Revit version.</summary>
    public static string GetPartsFolder(Autodesk.Revit.ApplicationServices.Application application)
    {
        // Example: PanelDataFolder/doors/parts/VersionNumber, so each Revit version keeps its own
        // built files.
        return Path.Combine(StoragePaths.PanelDataFolder(), "doors", "parts", application.VersionNumber);
    }

    /// <summary>The subcategory name a part is drawn in; window parts use the window names.</summary>
    public static string GetPartDisplayName(string partName, bool isWindow = false)
    {
        // Frame maps to Frame/Mullion for doors and windows alike.
        if (partName == "Frame")
        {
            return "Frame/Mullion";
        }

        // Window names: Panel becomes Sash, GlassLine shares the Glass subcategory with Glass, and
        // Trim becomes Sill and Hood. Other window names pass through, as do all door names but
        // Frame.
        if (isWindow)
        {
            if (partName == "Panel")
            {
                return "Sash";
            }

            if (partName == "GlassLine")
            {
                return "Glass";
            }

            return partName == "Trim" ? SillAndHoodName : partName;
        }

        return partName;
    }

    /// <summary>The file base name of a part family.</summary>
    public static string GetFamilyFileBaseName(string partName, bool isWindow = false)
    {
        // Example: Frame gives FP_Box_Frame for a door and FP_WBox_Frame for a window; callers add
        // the version and extension.
        return isWindow ? $"FP_WBox_{partName}" : $"FP_Box_{partName}";
    }

    /// <summary>
    ///     One shared parametric part family per part for the running Revit version, built once and cached.
    ///     Returns the file of each part by its name, or null when no Generic Model template is found.
    /// </summary>
    public static Dictionary<string, string> BuildPartFamilies(Autodesk.Revit.ApplicationServices.Application application, bool isWindow = false)
    {
        string partsFolder = GetPartsFolder(application);
        Directory.CreateDirectory(partsFolder);
        Dictionary<string, string> partFiles = [];
        string templatePath = null;
        foreach (string partName in ((isWindow ? WallBoxPartNames : BoxPartNames)))
        {
            // Example: the parts folder plus FP_Box_Panel.v4.rfa.
            string familyPath = Path.Combine(partsFolder, GetFamilyFileBaseName(partName, isWindow) + ".v" + (isWindow ? PartFamilyVersion : DoorBaseVersion) + ".rfa");
            // A file that exists is taken as built, with no check of its contents.
            if (!File.Exists(familyPath))
            {
                // The template is searched for at most once per call and only when a part is
                // missing. It is checked before the branch, so even Plan2D, built from the Detail
                // Item template, needs it found.
                templatePath ??= TransferHelpers.FindGenericModelTemplate(application);
                if (templatePath == null)
                {
                    Log.Warn("Fast Door: no Generic Model family template: the parametric parts cannot be built");
                    // Null here discards the paths listed so far, though files built earlier in
                    // the loop stay on disk for the next call.
                    return null;
                }

                try
                {
                    if (partName == "Plan2D")
                    {
                        BuildPlanRectangleFamily(application, familyPath);
                    }
                    else
                    {
                        BuildBoxPartFamily(application, templatePath, partName, familyPath, isWindow);
                    }
                }
                catch (Exception ex) when ((partName == "Void" || partName == "Plan2D") && ex is not OutOfMemoryException)
                {
                    // Only Void and Plan2D may fail softly: they are left out of the result and
                    // the loop goes on. A failure of any other part escapes to the caller, with
                    // the family document already closed by the builder's finally.
                    Log.Warn($"Fast Door: part {partName} not built ({ex.GetType().Name}: {ex.Message})");
                    continue;
                }
            }

            // Reached for parts already cached or built just now.
            partFiles[partName] = familyPath;
        }

        return partFiles;
    }

    /// <summary>
    ///     The shared door base family: the template with every part family loaded into it. Cached per
    ///     Revit version and rebuilt when the template is newer than the cached file.
    /// </summary>
    public static string BuildDoorBaseFamily(Autodesk.Revit.ApplicationServices.Application application, string templatePath,
        Dictionary<string, string> partFiles, string baseName = "FP_DoorBase", int version = DoorBaseVersion)
    {
        // Named by baseName and version, for example FP_DoorBase.v4.rfa in the per-version parts
        // folder.
        string familyPath = Path.Combine(GetPartsFolder(application), baseName + ".v" + version + ".rfa");
        // The cache holds only while the saved file is newer than the template; a template touched
        // later forces a rebuild over the same path.
        if (File.Exists(familyPath) && File.GetLastWriteTimeUtc(familyPath) > File.GetLastWriteTimeUtc(templatePath))
        {
            return familyPath;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        Document familyDocument = null;
        try
        {
            // Opens the template itself as a document; it is never saved back, since the result
            // goes to familyPath and the document closes without saving.
            familyDocument = application.OpenDocumentFile(templatePath);
            Transaction transaction = new(familyDocument, "TormeTia: door base");
            try
            {
                _ = transaction.Start();
                foreach (KeyValuePair<string, string> partFile in (partFiles))
                {
                    // One part that fails to load rolls back all loads and yields null. The return
                    // passes through both finally blocks, so the transaction is disposed and the
                    // document closed.
                    if (!familyDocument.LoadFamily(partFile.Value, out Family loadedFamily) || loadedFamily == null)
                    {
                        Log.Warn($"Fast Door: the door base: part {partFile.Key} not loaded");
                        transaction.RollBack();
                        return null;
                    }
                }

                _ = transaction.Commit();
            }
            finally
            {
                transaction?.Dispose();
            }

            // SaveAs runs after the commit, outside the transaction. Overwriting is on because an
            // outdated cache file may sit at this path.
            familyDocument.SaveAs(familyPath, new SaveAsOptions
            {
                OverwriteExistingFile = true,
                MaximumBackups = 1
            });
            Log.Info(
                $"Fast Door: door base built in {stopwatch.ElapsedMilliseconds} ms ({familyPath})"
            );
            return familyPath;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warn($"Fast Door: the door base could not be built ({ex.GetType().Name}: {ex.Message}): the template is opened");
            return null;
        }
        finally
        {
            // Runs on success, on the null returns and on a caught exception; false means no save,
            // so the template file is left as it was.
            familyDocument?.Close(false);
        }
    }

    /// <summary>
    ///     One shared parametric part: a box extrusion sized by the X0, DX, Y0, DY, Z0 and DZ parameters through
    ///     reference planes and labelled dimensions. A Void part is a void extrusion; every other part gets its
    ///     own subcategory and visibility. The box is flexed once and the result is logged.
    /// </summary>
    private static void BuildBoxPartFamily(Autodesk.Revit.ApplicationServices.Application application, string templatePath, string partName, string familyPath, bool isWindow)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // A new family from the given template; the finally below closes it whether the build
        // succeeds or throws.
        Document familyDocument = application.NewFamilyDocument(templatePath);
        try
        {
            Func<double, double> toInternal = (double millimetres) => UnitConversion.ToInternalMillimeters(millimetres);
            // The first non-template plan view hosts the planes, dimensions and alignments; First
            // throws when the template has none.
            View planView = new FilteredElementCollector(familyDocument).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>().First(view => !view.IsTemplate);
            using (Transaction transaction = new(familyDocument, "TormeTia: box"))
            {
                _ = transaction.Start();
                try
                {
                    // Doors or Windows category; if Revit refuses, the part is built anyway under
                    // the template's own category.
                    Category familyCategory = Category.GetCategory(familyDocument,
                        isWindow ? BuiltInCategory.OST_Windows : BuiltInCategory.OST_Doors);
                    familyDocument.OwnerFamily.FamilyCategory = familyCategory;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Log.Warn($"Fast Door: part {partName} stays a Generic Model: {ex.Message}");
                }

                FamilyManager familyManager = familyDocument.FamilyManager;
                // FamilyManager.Set needs a current type, so a template with none gets a type
                // named Box first.
                if (familyManager.CurrentType == null)
                {
                    _ = familyManager.NewType("Box");
                }

                Dictionary<string, FamilyParameter> parameters = [];
                // The last argument makes each an instance parameter; Z1 exists only to carry the
                // formula below.
                foreach (string parameterName in (
                             new[]
                             {
                                 "X0",
                                 "DX",
                                 "Y0",
                                 "DY",
                                 "Z0",
                                 "DZ",
                                 "Z1"
                             }))
                {
                    parameters[parameterName] = familyManager.AddParameter(parameterName, GroupTypeId.Geometry,
                        SpecTypeId.Length, true);
                }

                // Defaults match the geometry drawn below. X0 = Y0 = 1000 mm from origin planes at
                // -1000 mm puts the near faces at 0, and DX = DY = DZ = 100 mm matches the 100 mm
                // square profile and depth.
                familyManager.Set(parameters["X0"], toInternal(OriginOffset));
                familyManager.Set(parameters["Y0"], toInternal(OriginOffset));
                familyManager.Set(parameters["DX"], toInternal(100d));
                familyManager.Set(parameters["DY"], toInternal(100d));
                familyManager.Set(parameters["Z0"], 0d);
                familyManager.Set(parameters["DZ"], toInternal(100d));
                // The extrusion end is an absolute height, not a depth, so Z1 = Z0 + DZ turns the
                // DZ length into an end. For example, Z0 = 0 and DZ = 400 give an end at 400 mm.
                familyManager.SetFormula(parameters["Z1"], "Z0 + DZ");
                // Planes pinned at -1000 mm in X and Y anchor the X0 and Y0 dimensions, so
                // changing an offset moves the box rather than the anchor.
                ReferencePlane originX = CreateReferencePlane(familyDocument, planView, true, -OriginOffset);
                ReferencePlane originY = CreateReferencePlane(familyDocument, planView, false, -OriginOffset);
                originX.Pinned = (originY.Pinned = true);
                // Movable planes at the box edges, 0 and 100 mm; their gaps to the anchors and to
                // each other are what the labelled dimensions drive.
                ReferencePlane minX = CreateReferencePlane(familyDocument, planView, true, 0d);
                ReferencePlane maxX = CreateReferencePlane(familyDocument, planView, true, 100d);
                ReferencePlane minY = CreateReferencePlane(familyDocument, planView, false, 0d);
                ReferencePlane maxY = CreateReferencePlane(familyDocument, planView, false, 100d);
                // Regenerate so the new planes are in place before the dimensions refer to them.
                familyDocument.Regenerate();
                // Each label drives one gap: anchor to min edge is the offset, and min edge to max
                // edge is the size.
                AddLabeledDimension(familyDocument, planView, originX, minX, true, parameters["X0"]);
                AddLabeledDimension(familyDocument, planView, minX, maxX, true, parameters["DX"]);
                AddLabeledDimension(familyDocument, planView, originY, minY, false, parameters["Y0"]);
                AddLabeledDimension(familyDocument, planView, minY, maxY, false, parameters["DY"]);
                // A 100 mm square at the origin, so the profile already lies on the four edge
                // planes.
                CurveArray profile = [];
                XYZ corner0 = XYZ.Zero;
                XYZ corner1 = new XYZ(toInternal(100d), 0d, 0d);
                XYZ corner2 = new XYZ(toInternal(100d), toInternal(100d), 0d);
                XYZ corner3 = new XYZ(0d, toInternal(100d), 0d);
                profile.Append(Line.CreateBound(corner0, corner1));
                profile.Append(Line.CreateBound(corner1, corner2));
                profile.Append(Line.CreateBound(corner2, corner3));
                profile.Append(Line.CreateBound(corner3, corner0));
                CurveArrArray profiles = [];
                profiles.Append(profile);
                SketchPlane sketchPlane = SketchPlane.Create(familyDocument,
                    Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                // The first argument is isSolid: false for Void, giving a void extrusion, and true
                // for every other part.
                Extrusion extrusion = familyDocument.FamilyCreate.NewExtrusion(partName != "Void", profiles, sketchPlane,
                    toInternal(100d));
                // Regenerate so the extrusion has geometry to read faces from.
                familyDocument.Regenerate();
                // ComputeReferences gives each face a Reference, which the alignments below need.
                Options geometryOptions = new Options
                {
                    ComputeReferences = true,
                    View = planView,
                    IncludeNonVisibleObjects = true
                };
                List<PlanarFace> faces = [.. extrusion.get_Geometry(geometryOptions).OfType<Solid>().SelectMany(solid => solid.Faces.OfType<PlanarFace>())];
                // Each of the four side faces is locked to its plane, so moving a plane through
                // its dimension stretches the box. The directions point outward from the box.
                AlignFaceToPlane(familyDocument, planView, faces, minX, -XYZ.BasisX);
                AlignFaceToPlane(familyDocument, planView, faces, maxX, XYZ.BasisX);
                AlignFaceToPlane(familyDocument, planView, faces, minY, -XYZ.BasisY);
                AlignFaceToPlane(familyDocument, planView, faces, maxY, XYZ.BasisY);
                // Base and top are driven through parameters instead of planes: the start by Z0,
                // the end by Z1.
                _ = familyManager.AssociateElementParameterToFamilyParameter(
                    extrusion.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), parameters["Z0"]);
                _ = familyManager.AssociateElementParameterToFamilyParameter(
                    extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), parameters["Z1"]);
                // Void stops here: it is saved without a subcategory, without visibility settings
                // and without the flex test.
                if (partName is "Void")
                {
                    _ = transaction.Commit();
                    familyDocument.SaveAs(familyPath, new SaveAsOptions
                    {
                        OverwriteExistingFile = true,
                        MaximumBackups = 1
                    });
                    Log.Info(
                        $"Fast Door: part family {GetFamilyFileBaseName(partName)} built in {stopwatch.ElapsedMilliseconds:0} ms ({familyPath})"
                    );
                    return;
                }

                Category ownerCategory = familyDocument.OwnerFamily.FamilyCategory;
                string subcategoryName = GetPartDisplayName(partName, isWindow);
                // Reuses a subcategory of that name when the family has one, otherwise makes one.
                // This is not GetOrCreateSubcategory, so no line style is applied at this point.
                Category subcategory = ownerCategory.SubCategories.Cast<Category>().FirstOrDefault(candidate => candidate.Name == subcategoryName)
                    ?? familyDocument.Settings.Categories.NewSubcategory(ownerCategory, subcategoryName);
                // Only the window Trim part, drawn as Sill and Hood, gets a style, and it is
                // styled as a fixed part: grey, no dash.
                if (subcategoryName == SillAndHoodName)
                {
                    ApplyLineStyle(familyDocument, subcategory, false);
                }

                extrusion.Subcategory = subcategory;
                // Properties left unset keep the FamilyElementVisibility defaults. For windows,
                // Hardware is hidden in plan and in every elevation direction. Coarse shows only
                // Frame and GlassLine, medium shows all but Glass and Hardware, and fine shows all
                // but GlassLine. So glass is drawn as a line at coarse and medium, and as glass at
                // fine.
                if (isWindow)
                {
                    extrusion.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.Model)
                    {
                        IsShownInPlanRCPCut = partName != "Hardware",
                        IsShownInTopBottom = partName != "Hardware", IsShownInFrontBack = partName != "Hardware",
                        IsShownInLeftRight = partName != "Hardware", IsShownInCoarse = partName is "Frame" or "GlassLine",
                        IsShownInMedium = partName != "Glass" && partName != "Hardware",
                        IsShownInFine = partName != "GlassLine"
                    });
                }
                else if (partName is "Trim" or "Hardware")
                {
                    // Door Trim shows in plan and elevations at medium and fine but not coarse.
                    // Door Hardware is hidden in plan, every elevation, coarse and medium, leaving
                    // only fine detail in other views.
                    extrusion.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.Model)
                    {
                        IsShownInPlanRCPCut = partName is "Trim",
                        IsShownInTopBottom = partName is "Trim", IsShownInFrontBack = partName is "Trim",
                        IsShownInLeftRight = partName is "Trim", IsShownInCoarse = false,
                        IsShownInMedium = partName is "Trim"
                    });
                }
                else if (partName is not "Frame")
                {
                    // Door Panel, Glass and Louver are hidden in plan and top or bottom views but
                    // kept in front, back and side elevations; Frame keeps full visibility.
                    extrusion.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.Model)
                    {
                        IsShownInPlanRCPCut = false, IsShownInTopBottom = false,
                        IsShownInFrontBack = partName != "Hardware",
                        IsShownInLeftRight = partName != "Hardware"
                    });
                }

                _ = transaction.Commit();
            }

            // A flex test: X0 700, DX 250 and DZ 400 mm should put the box at x from -1000 + 700 =
            // -300 to -300 + 250 = -50, and z from 0 to 400, the numbers the log names as wanted.
            using (Transaction transaction = new(familyDocument, "TormeTia: box flex"))
            {
                _ = transaction.Start();
                FamilyManager familyManager = familyDocument.FamilyManager;
                familyManager.Set(familyManager.get_Parameter("X0"), toInternal(700d));
                familyManager.Set(familyManager.get_Parameter("DX"), toInternal(250d));
                familyManager.Set(familyManager.get_Parameter("DZ"), toInternal(400d));
                familyDocument.Regenerate();
                // The first extrusion's model bounding box, read back in millimetres; a mismatch
                // is only logged here.
                BoundingBoxXYZ bounds = new FilteredElementCollector(familyDocument).OfClass(typeof(Extrusion)).First().get_BoundingBox(null);
                Log.Info(string.Format(
                    "Fast Door: part {0} flexed: x {1:0} .. {2:0}, z {3:0} .. {4:0} mm (wanted -300 .. -50, 0 .. 400)",
                    partName,
                    UnitConversion.FromInternalMillimeters(bounds.Min.X), UnitConversion.FromInternalMillimeters(bounds.Max.X),
                    UnitConversion.FromInternalMillimeters(bounds.Min.Z), UnitConversion.FromInternalMillimeters(bounds.Max.Z)));
                // Rolled back, so the saved family keeps its 100 mm defaults.
                _ = transaction.RollBack();
            }

            // Saved only after both transactions close; a throw anywhere before this leaves no
            // file, so the part is built again on the next call.
            familyDocument.SaveAs(familyPath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            Log.Info(
                $"Fast Door: part family {GetFamilyFileBaseName(partName, isWindow)} built in {stopwatch.ElapsedMilliseconds:0} ms ({familyPath})"
            );
        }
        finally
        {
            familyDocument.Close(false);
        }
    }

    /// <summary>
    ///     The shared 2D rectangle parameterized on offset and size: detail curves locked to reference planes
    ///     that the X0, DX, Y0 and DY parameters drive. The rectangle is flexed once and must follow its numbers.
    /// </summary>
    private static void BuildPlanRectangleFamily(Autodesk.Revit.ApplicationServices.Application application, string familyPath)
    {
        // Matches Detail Item.rft or Metric Detail Item.rft. If none is found this throws, which
        // BuildPartFamilies logs before skipping Plan2D.
        string templatePath = TransferHelpers.FindFamilyTemplate(application, @"^(Metric )?Detail Item\.rft$")
            ?? throw new InvalidOperationException("no Detail Item family template");
        Stopwatch stopwatch = Stopwatch.StartNew();
        Document familyDocument = application.NewFamilyDocument(templatePath);
        try
        {
            List<DetailCurve> detailCurves = null;
            Func<double, double> toInternal = (double millimetres) => UnitConversion.ToInternalMillimeters(millimetres);
            // The first non-template view that is a plan or drafting view, accepting either kind.
            View planView = new FilteredElementCollector(familyDocument).OfClass(typeof(View))
                .Cast<View>().First(view => !view.IsTemplate && (view is ViewPlan || view is ViewDrafting));
            using (Transaction transaction = new(familyDocument, "TormeTia: plan rectangle"))
            {
                _ = transaction.Start();
                FamilyManager familyManager = familyDocument.FamilyManager;
                // Set needs a current type, hence the Rectangle type when the template has none.
                if (familyManager.CurrentType == null)
                {
                    _ = familyManager.NewType("Rectangle");
                }

                // Four instance parameters and no height, since the rectangle is flat.
                Dictionary<string, FamilyParameter> parameters = [];
                foreach (
                    string parameterName in (new[] { "X0", "DX", "Y0", "DY" }))
                {
                    parameters[parameterName] = familyManager.AddParameter(parameterName, GroupTypeId.Geometry,
                        SpecTypeId.Length, true);
                }

                familyManager.Set(parameters["X0"], toInternal(OriginOffset));
                familyManager.Set(parameters["Y0"], toInternal(OriginOffset));
                familyManager.Set(parameters["DX"], toInternal(100d));
                familyManager.Set(parameters["DY"], toInternal(100d));
                // Same anchor scheme as the box: planes pinned at -1000 mm, with X0 = Y0 = 1000
                // mm, put the edges at 0 and 100 mm.
                ReferencePlane originX = CreateReferencePlane(familyDocument, planView, true, -OriginOffset);
                ReferencePlane originY = CreateReferencePlane(familyDocument, planView, false, -OriginOffset);
                originX.Pinned = (originY.Pinned = true);
                ReferencePlane minX = CreateReferencePlane(familyDocument, planView, true, 0d);
                ReferencePlane maxX = CreateReferencePlane(familyDocument, planView, true, 100d);
                ReferencePlane minY = CreateReferencePlane(familyDocument, planView, false, 0d);
                ReferencePlane maxY = CreateReferencePlane(familyDocument, planView, false, 100d);
                familyDocument.Regenerate();
                AddLabeledDimension(familyDocument, planView, originX, minX, true, parameters["X0"]);
                AddLabeledDimension(familyDocument, planView, minX, maxX, true, parameters["DX"]);
                AddLabeledDimension(familyDocument, planView, originY, minY, false, parameters["Y0"]);
                AddLabeledDimension(familyDocument, planView, minY, maxY, false, parameters["DY"]);
                CurveArray profile = [];
                XYZ corner0 = XYZ.Zero;
                XYZ corner1 = new(toInternal(100d), 0d, 0d);
                XYZ corner2 = new(toInternal(100d), toInternal(100d), 0d);
                XYZ corner3 = new(0d, toInternal(100d), 0d);
                profile.Append(Line.CreateBound(corner0, corner1));
                profile.Append(Line.CreateBound(corner1, corner2));
                profile.Append(Line.CreateBound(corner2, corner3));
                profile.Append(Line.CreateBound(corner3, corner0));
                // Draws the four edges as detail curves in the view and keeps them for the
                // alignments and the flex check.
                detailCurves = [.. familyDocument.FamilyCreate.NewDetailCurveArray(planView, profile).Cast<DetailCurve>()];
                familyDocument.Regenerate();
                // Planes in profile order: edge 0 runs along y 0 (minY), edge 1 at x 100 (maxX),
                // edge 2 along y 100 (maxY) and edge 3 at x 0 (minX). Index i pairs each plane
                // with the i-th curve the array returns.
                ReferencePlane[] edgePlanes = [minY, maxX, maxY, minX];
                for (int index = 0; index < 4; index++)
                {
                    // Each edge is locked to its plane, so moving a plane carries the curve with
                    // it.
                    familyDocument.FamilyCreate.NewAlignment(planView, edgePlanes[index].GetReference(),
                        detailCurves[index].GeometryCurve.Reference).IsLocked = true;
                }

                _ = transaction.Commit();
            }

            // Same flex as the box, with DY in place of DZ: x should run from -300 to -50 mm and y
            // from 0 to 400 mm.
            using (Transaction transaction = new(familyDocument, "TormeTia: plan rectangle flex"))
            {
                _ = transaction.Start();
                FamilyManager familyManager = familyDocument.FamilyManager;
                familyManager.Set(familyManager.get_Parameter("X0"), toInternal(700d));
                familyManager.Set(familyManager.get_Parameter("DX"), toInternal(250d));
                familyManager.Set(familyManager.get_Parameter("DY"), toInternal(400d));
                familyDocument.Regenerate();
                // The bounds come from every curve end point.
                List<XYZ> endPoints = detailCurves.SelectMany(curve => new[]
                {
                    curve.GeometryCurve.GetEndPoint(0), curve.GeometryCurve.GetEndPoint(1)
                }).ToList();
                double x0 = UnitConversion.FromInternalMillimeters(endPoints.Min(point => point.X));
                double x1 = UnitConversion.FromInternalMillimeters(endPoints.Max(point => point.X));
                double y0 = UnitConversion.FromInternalMillimeters(endPoints.Min(point => point.Y));
                double y1 = UnitConversion.FromInternalMillimeters(endPoints.Max(point => point.Y));
                // Joined when every curve's end point lies within 0.0001 internal units of another
                // curve's start point, meaning the corners stayed closed after the move.
                bool joined = detailCurves.All(curve => detailCurves.Any(other => other != curve
                    && other.GeometryCurve.GetEndPoint(0)
                        .DistanceTo(curve.GeometryCurve.GetEndPoint(1)) < 0.0001));
                Log.Info(string.Format(
                    "Fast Door: part Plan2D flexed: x {0:0} .. {1:0}, y {2:0} .. {3:0} mm, corners {4} (wanted -300 .. -50, 0 .. 400, joined)",
                    x0, x1, y0, y1, joined ? "joined" : "apart"));
                // Rolled back before the check, so the document returns to its defaults either
                // way.
                _ = transaction.RollBack();
                // Each bound may be off by up to 1 mm: for example, x0 = -300.4 passes and -301.5
                // fails. A failure throws before SaveAs, so no file is written.
                if (Math.Abs(x0 + 300d) > 1d || Math.Abs(x1 + 50d) > 1d
                        || Math.Abs(y0) > 1d
                        || Math.Abs(y1 - 400d) > 1d || !joined)
                {
                    throw new InvalidOperationException("the plan rectangle does not follow its numbers");
                }
            }

            familyDocument.SaveAs(familyPath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            Log.Info(
                $"Fast Door: part family {GetFamilyFileBaseName("Plan2D")} built in {stopwatch.ElapsedMilliseconds:0} ms ({familyPath})"
            );
        }
        finally
        {
            familyDocument.Close(false);
        }
    }

    /// <summary>
    ///     Build a symbols family from the Generic Model template with the given drawing action, save it to the
    ///     symbols folder, load it into the door family and place one instance at the origin.
    ///     Returns false when that fails.
    /// </summary>
    public static bool NestSymbolsFamily(Autodesk.Revit.ApplicationServices.Application application, Document doorDocument, string name,
        BuiltInCategory category, Action<Document> draw)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            // A missing template throws into the catch below, like every other step, and turns
            // into false.
            string templatePath = TransferHelpers.FindGenericModelTemplate(application)
                ?? throw new InvalidOperationException("no Generic Model family template");
            string symbolsFolder = Path.Combine(StoragePaths.PanelDataFolder(), "doors", "symbols");
            _ = Directory.CreateDirectory(symbolsFolder);
            // Named by name alone, so each call overwrites the previous file of that name.
            string familyPath = Path.Combine(symbolsFolder, name + ".rfa");
            Document familyDocument = application.NewFamilyDocument(templatePath);
            try
            {
                using (Transaction transaction = new(familyDocument, "TormeTia: symbols"))
                {
                    _ = transaction.Start();
                    // The category is set before draw runs, inside one transaction on the new
                    // document.
                    familyDocument.OwnerFamily.FamilyCategory = Category.GetCategory(familyDocument, category);
                    if (familyDocument.FamilyManager.CurrentType == null)
                    {
                        _ = familyDocument.FamilyManager.NewType("Symbols");
                    }

                    // The caller's drawing goes into the symbols family while its transaction is
                    // open. An exception there skips Commit, disposing the transaction rolls it
                    // back, and the document is closed unsaved.
                    draw(familyDocument);
                    _ = transaction.Commit();
                }

                familyDocument.SaveAs(familyPath,
                    new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            }
            finally
            {
                // Closed before the load into the door document, whether the save worked or not.
                familyDocument.Close(false);
            }

            // This load and the placement below change doorDocument, and no transaction is started
            // for it here, so the caller must have one open.
            if (!doorDocument.LoadFamily(familyPath, out Family loadedFamily) || loadedFamily == null)
            {
                throw new InvalidOperationException("the symbols family was not loaded");
            }

            // Only the first type of the loaded family is used, and it is activated first, since
            // an inactive symbol cannot be placed.
            FamilySymbol symbol = (FamilySymbol)doorDocument.GetElement(
                loadedFamily.GetFamilySymbolIds().First());
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            // One non-structural instance at the origin; the instance is not returned.
            _ = doorDocument.FamilyCreate.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            Log.Info($"Fast Door: symbols nested as '{name}' in {stopwatch.ElapsedMilliseconds} ms");
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure gives a log line and false; only OutOfMemoryException propagates.
            Log.Warn(
                $"Fast Door: the symbols could not be nested ({ex.GetType().Name}: {ex.Message}): drawn in the family itself");
            return false;
        }
    }

    /// <summary>
    /// Makes a vertical reference plane through a 1000 mm line at the given offset. alongY gives a
    /// line parallel to Y at x = offset, fixing an X position; otherwise the line is parallel to X
    /// at y = offset. BasisZ as the cut vector makes the plane contain Z, and the first point
    /// becomes the bubble end.
    /// </summary>
    private static ReferencePlane CreateReferencePlane(Document document, View view, bool alongY, double offsetMillimetres)
    {
        double offset = UnitConversion.ToInternalMillimeters(offsetMillimetres);
        double halfLength = UnitConversion.ToInternalMillimeters(500d);
        return alongY
            ? document.FamilyCreate.NewReferencePlane(new XYZ(offset, -halfLength, 0d), new XYZ(offset, halfLength, 0d), XYZ.BasisZ, view)
            : document.FamilyCreate.NewReferencePlane(new XYZ(-halfLength, offset, 0d), new XYZ(halfLength, offset, 0d), XYZ.BasisZ, view);
    }

    /// <summary>
    /// Dimensions the gap between two parallel planes and labels it, so the parameter drives that
    /// gap. With alongX the line sits at y = 300 mm, between the planes' bubble-end X values;
    /// otherwise it sits at x = 300 mm, between their Y values.
    /// </summary>
    private static void AddLabeledDimension(Document document, View view, ReferencePlane from, ReferencePlane to, bool alongX, FamilyParameter label)
    {
        ReferenceArray references = [];
        references.Append(from.GetReference());
        references.Append(to.GetReference());
        double lineY = UnitConversion.ToInternalMillimeters(alongX ? 300 : 0);
        double lineX = UnitConversion.ToInternalMillimeters(alongX ? 0 : 300);
        Line dimensionLine = alongX
            ? Line.CreateBound(new XYZ(from.BubbleEnd.X, lineY, 0d), new XYZ(to.BubbleEnd.X, lineY, 0d))
            : Line.CreateBound(new XYZ(lineX, from.BubbleEnd.Y, 0d), new XYZ(lineX, to.BubbleEnd.Y, 0d));

        // Assigning FamilyLabel binds the dimension to the parameter; the dimension itself is not
        // kept.
        _ = document.FamilyCreate.NewDimension(view, dimensionLine, references).FamilyLabel = label;
    }

    /// <summary>
    /// Picks, among faces whose normal is parallel to direction either way within 1e-6, the one
    /// whose origin lies nearest the plane along direction, then locks an alignment between them.
    /// For minX at 0 with direction -X, planePosition is 0, and the X faces at 0 and 100 mm lie 0
    /// and 100 mm away, so the x = 0 face is chosen. First throws if no face matches.
    /// </summary>
    private static void AlignFaceToPlane(Document document, View view, List<PlanarFace> faces, ReferencePlane plane, XYZ direction)
    {
        double planePosition = plane.BubbleEnd.DotProduct(direction);
        PlanarFace face = faces.Where(candidate => Math.Abs(Math.Abs(candidate.FaceNormal.DotProduct(direction)) - 1d) < 1e-6)
            .OrderBy(candidate => Math.Abs(candidate.Origin.DotProduct(direction) - planePosition))
            .First();
        _ = document.FamilyCreate.NewAlignment(view, plane.GetReference(), face.Reference).IsLocked = true;
    }
}
