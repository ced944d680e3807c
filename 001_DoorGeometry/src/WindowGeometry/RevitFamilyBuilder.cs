/*
 * Turns a support assembly's solids, clamp outlines, rods and posts into a generic-model family,
 * loads that family into the project, and places or retypes its instances. GetOrCreateFamilySymbol
 * reuses a family found by the assembly's description or calls BuildFamily. BuildFamily draws the
 * geometry in a new family document, ties rod lengths and post heights to instance parameters,
 * joins touching pieces, then saves to a temporary folder and loads the result. PlaceInstance then
 * sets an instance on the level at the run's origin, turns it to the run's direction and fills in
 * parameter values. ChangeTypeKeepingValues swaps the type of an instance that already exists.
 * Sizes pass through ToInternal from millimetres, while the assembly's coordinates go into the
 * geometry unconverted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace WindowGeometry
{
    /// <summary>Builds, loads and places a support's generic-model family.</summary>
    internal static class RevitFamilyBuilder
    {
        // The text parameter that carries the support's key, and the type name of every built family.
        public const string ParameterNameData = "FastSupport Data";
        /// <summary>
        /// GetOrCreateFamilySymbol compares an existing family's first type with this name.
        /// BuildFamily gives its type the same text as a literal.
        /// </summary>
        private const string FamilyTypeName = "FastSupport 2";

        /// <summary>Converts millimetres to Revit's internal feet.</summary>
        private static double ToInternal(double millimetres) => global::App.Commands.UnitConversion.ToInternalMillimeters(millimetres);

        /// <summary>
        /// The family type of this support, building and loading the family when the document
        /// has none of that name; <paramref name="created"/> is true when it was built. A family
        /// of that name whose type is not ours gives the support a " (2)" name of its own.
        /// </summary>
        public static FamilySymbol GetOrCreateFamilySymbol(Document doc, SupportBuilder.SupportAssembly assembly, out bool created)
        {
            created = false;
            // Looks the family up by the assembly's description, which BuildFamily also uses as
            // the saved file's name.
            Family family = FindFamily(doc, assembly.Description);
            // Checks only the found family's first type.
            if (family != null && doc.GetElement(family.GetFamilySymbolIds().First()).Name != FamilyTypeName)
            {
                assembly.Description += " (2)";                   // another add-in put a family in the way
                // The suffix stays on the assembly, so a build that follows saves the family under
                // the suffixed name.
                family = FindFamily(doc, assembly.Description);
            }
            if (family == null)
            {
                family = BuildFamily(doc, assembly);
                created = true;
            }
            // Returns the first type, whether the family was found or just built.
            return (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
        }

        /// <summary>
        /// Sets an existing instance to a new type, carrying each rod length and post height
        /// over so that its far end stays where it was.
        /// </summary>
        public static void ChangeTypeKeepingValues(FamilyInstance instance, SupportBuilder.SupportAssembly oldAssembly, SupportBuilder.SupportAssembly newAssembly, FamilySymbol symbol)
        {
            Document doc = instance.Document;
            if (!symbol.IsActive) symbol.Activate();
            // Reads the values under the old labels before the type changes, because the new type
            // may not have parameters with those names.
            Dictionary<string, double> values = new Dictionary<string, double>();
            // Carries over only as many rods as both assemblies have. Any extra rods on the new
            // type keep the value the family gives them.
            for (int rod = 0; rod < Math.Min(oldAssembly.RodLengths.Count, newAssembly.RodLengths.Count); rod++)
            {
                string oldLabel = oldAssembly.GetRodLengthLabels()[rod];
                // A missing old parameter reads as 0.
                double current = instance.LookupParameter(oldLabel)?.AsDouble() ?? 0;
                // Index 1 is the height of the rod's start plane, and the rod runs up from it by
                // its length, so the length absorbs the change and the top stays put. For example,
                // an old start at 100 with length 500 ends at 600, so a new start at 150 gets a
                // length of 450.
                values[newAssembly.GetRodLengthLabels()[rod]] = current + oldAssembly.RodLengths[rod][1] - newAssembly.RodLengths[rod][1];
            }
            for (int post = 0; post < Math.Min(oldAssembly.PostHeights.Count, newAssembly.PostHeights.Count); post++)
            {
                string oldLabel = oldAssembly.GetPostHeightLabels()[post];
                double current = instance.LookupParameter(oldLabel)?.AsDouble() ?? 0;
                // Posts run down from their plane, so the signs flip. For example, a plane at 0
                // with height 800 reaches -800, and a new plane at 50 gets a height of 850.
                values[newAssembly.GetPostHeightLabels()[post]] = current - oldAssembly.PostHeights[post][1] + newAssembly.PostHeights[post][1];
            }
            instance.ChangeTypeId(symbol.Id);
            doc.Regenerate();                            // the new type first, then the carried values
            // Skips, through the null check, any labels the new type lacks.
            foreach (KeyValuePair<string, double> value in values)
                instance.LookupParameter(value.Key)?.Set(value.Value);
        }

        /// <summary>
        /// Matches the name exactly and returns the first such family, or null.
        /// </summary>
        private static Family FindFamily(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(family => family.Name == name);

        private static Family BuildFamily(Document doc, SupportBuilder.SupportAssembly assembly)
        {
            var app = doc.Application;
            // A missing template throws before any family document is opened.
            var templatePath = DoorGeometry.TransferHelpers.FindGenericModelTemplate(app) ?? throw new global::App.Commands.UtilityException("No Generic Model family template was found (Revit's family templates are not installed). Nothing was created.");
            var familyDoc = app.NewFamilyDocument(templatePath);
            // Makes a fresh folder for each build, named from eight hex digits of a new GUID, so
            // that builds never share a file.
            string tempFolder = Path.Combine(Path.GetTempPath(), "TormeTia", "support-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                using (var transaction = new Transaction(familyDoc, "FastSupport family"))
                {
                    transaction.Start();
                    FamilyManager manager = familyDoc.FamilyManager;
                    // A template may open with no current type. Either way, the single type ends
                    // up with the name GetOrCreateFamilySymbol checks.
                    if (manager.CurrentType == null) manager.NewType("FastSupport 2");
                    else manager.RenameCurrentType("FastSupport 2");
                    // Rod Diameter is a type parameter. It is set from the rod size only when the
                    // assembly has at least one rod, and to 0 otherwise.
                    FamilyParameter rodDiameter = manager.AddParameter("Rod Diameter", GroupTypeId.Data, SpecTypeId.Length, false);
                    manager.Set(rodDiameter, ToInternal(assembly.RodLengths.Count > 0 ? assembly.RodSize : 0));
                    FamilyParameter data = manager.AddParameter(ParameterNameData, GroupTypeId.Data, SpecTypeId.String.Text, false);
                    manager.Set(data, assembly.Key ?? "");           // the support's key for this type
                    var pieces = new List<Element>();
                    // One fuse when the solids connect: one solid is one free form, so one pick
                    // highlights and moves the whole hanger at once; otherwise each solid is a
                    // free form of its own.
                    Solid fused = FuseSolids(assembly.Solids);
                    if (fused != null)
                    {
                        try { pieces.Add(FreeFormElement.Create(familyDoc, fused)); }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            Log.Info("FastSupport: the fused solid not taken as a free form (" + ex.Message + "): piece by piece");
                        }
                    }
                    // When the fused solid was accepted, pieces holds one element and this loop
                    // runs over an empty list. Otherwise, including when fusing failed or the free
                    // form was refused, every solid is tried on its own.
                    foreach (Solid solid in pieces.Count > 0 ? new List<Solid>() : assembly.Solids)
                    {
                        // A solid that FreeFormElement refuses becomes a direct shape.
                        try { pieces.Add(FreeFormElement.Create(familyDoc, solid)); }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            Log.Info("FastSupport: a solid not taken as a free form (" + ex.Message + "): direct shape");
                            // Direct shapes are not added to pieces, so JoinTouching never sees
                            // them.
                            DirectShape.CreateElement(familyDoc, new ElementId(BuiltInCategory.OST_GenericModel)).SetShape(new List<GeometryObject> { solid });
                        }
                    }
                    foreach (Tuple<List<XYZ>, XYZ, double> clamp in assembly.Clamps)   // the clamps, extruded along their plane's normal
                    {
                        List<XYZ> points = clamp.Item1;
                        var loop = new CurveArray();
                        // Each point joins the next, and the modulo wraps the last point back to
                        // the first to close the outline. The plane's origin is the first point,
                        // and Item3 is the extrusion depth.
                        for (int i = 0; i < points.Count; i++)
                            loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
                        var profile = new CurveArrArray();
                        profile.Append(loop);
                        SketchPlane plane = SketchPlane.Create(familyDoc, Plane.CreateByNormalAndOrigin(clamp.Item2, points[0]));
                        pieces.Add(familyDoc.FamilyCreate.NewExtrusion(true, profile, plane, clamp.Item3));
                    }
                    List<string> rodLabels = assembly.GetRodLengthLabels();
                    List<string> postLabels = assembly.GetPostHeightLabels();
                    // In each rod's data, index 0 is negated to give the x position, index 1 is
                    // the plane height, index 2 the radius and index 3 the plate size.
                    for (int rod = 0; rod < assembly.RodLengths.Count; rod++)
                    {
                        double[] rodData = assembly.RodLengths[rod];
                        // This parameter must exist before the plate formula below refers to it by
                        // name.
                        FamilyParameter rodLength = AddLengthParameter(manager, rodLabels[rod], 1000);
                        SketchPlane rodPlane = CreateLevelPlane(familyDoc, rodData[1]);
                        // The extrusion starts on the plane, and its end is then bound to the rod
                        // length, so the parameter's value replaces the 1000 mm given here.
                        Extrusion rodExtrusion = familyDoc.FamilyCreate.NewExtrusion(true, CircleProfile(-rodData[0], rodData[1], rodData[2]), rodPlane, ToInternal(1000));
                        BindExtrusionEnds(manager, rodExtrusion, null, rodLength);
                        pieces.Add(rodExtrusion);
                        if (assembly.HasTopPlate)                                 // a plate's bottom: the rod's end less 10 mm
                        {
                            FamilyParameter plateBottom = AddFormulaParameter(manager, rodLabels[rod] + " Plate Bottom", rodLabels[rod] + " - 10 mm");
                            Extrusion plate = familyDoc.FamilyCreate.NewExtrusion(true, SquareProfile(-rodData[0], rodData[1], rodData[3]), rodPlane, ToInternal(1000));
                            // Starting at the length minus 10 mm and ending at the length makes a
                            // 10 mm plate at the rod's top, which follows the top as the length
                            // changes.
                            BindExtrusionEnds(manager, plate, plateBottom, rodLength);
                            pieces.Add(plate);
                        }
                    }
                    for (int post = 0; post < assembly.PostHeights.Count; post++)           // each post: down by its height, a plate 10 mm under it
                    {
                        double[] postData = assembly.PostHeights[post];
                        AddLengthParameter(manager, postLabels[post], 1000);
                        // Both bottoms are negative offsets from the plane. For example, with a
                        // height of 800 mm the post ends at -800 and its plate spans -800 to -810.
                        FamilyParameter postBottom = AddFormulaParameter(manager, postLabels[post] + " Bottom", "0 mm - " + postLabels[post]);
                        FamilyParameter postPlateBottom = AddFormulaParameter(manager, postLabels[post] + " Plate Bottom", "0 mm - " + postLabels[post] + " - 10 mm");
                        SketchPlane postPlane = CreateLevelPlane(familyDoc, postData[1]);
                        // An outline of three or more points gives the post its section; otherwise
                        // the section is a square with the side in index 2. The negative depth
                        // extrudes downward.
                        Extrusion postExtrusion = familyDoc.FamilyCreate.NewExtrusion(true,
                            assembly.Outline.Count > 2 ? PolygonProfile(-postData[0], postData[1], assembly.Outline) : SquareProfile(-postData[0], postData[1], postData[2]),
                            postPlane, ToInternal(-1000));
                        BindExtrusionEnds(manager, postExtrusion, null, postBottom);
                        Extrusion basePlate = familyDoc.FamilyCreate.NewExtrusion(true, SquareProfile(-postData[0], postData[1], postData[3]), postPlane, ToInternal(-1000));
                        BindExtrusionEnds(manager, basePlate, postBottom, postPlateBottom);
                        pieces.Add(postExtrusion);
                        pieces.Add(basePlate);
                    }
                    // Regenerates so the geometry follows its bound parameters before JoinTouching
                    // reads the bounding boxes.
                    familyDoc.Regenerate();
                    JoinTouching(familyDoc, pieces);                      // pieces that touch or cross are joined
                    transaction.Commit();
                }
                // Creates the folder only after the commit. The file name is the description,
                // which GetOrCreateFamilySymbol searches for on later runs.
                Directory.CreateDirectory(tempFolder);
                familyDoc.SaveAs(Path.Combine(tempFolder, assembly.Description + ".rfa"),
                    new SaveAsOptions { OverwriteExistingFile = true });
                Family loaded = familyDoc.LoadFamily(doc, new DoorGeometry.TransferHelpers.FamilyLoadOptions());
                Log.Info(string.Format("FastSupport: family '{0}' built and loaded: {1} solid(s), {2} rod(s), {3} post(s)",
                    assembly.Description, assembly.Solids.Count, assembly.RodLengths.Count, assembly.PostHeights.Count));
                return loaded;
            }
            finally
            {
                // Runs on both success and failure: it closes the family document unsaved, then
                // removes the temporary folder and ignores any error from that, such as the folder
                // never having been made.
                familyDoc.Close(false);
                try { Directory.Delete(tempFolder, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Sets one instance at the curve's origin. It finds the level from the origin's height,
        /// offsets the instance above that level, turns it to the curve's direction, then writes
        /// the given values and the comment.
        /// </summary>
        public static FamilyInstance PlaceInstance(Document doc, FamilySymbol symbol, DoorGeometry.SizedMepCurve curve, Dictionary<string, double> values, string comment)
        {
            // An inactive symbol must be activated, and the document regenerated, before an
            // instance of it can be created.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
            Level level = DoorGeometry.BeamSectionHelpers.FindLevelAtElevation(doc, curve.Origin.Z) ?? throw new global::App.Commands.UtilityException("The project has no level. Nothing was created.");
            FamilyInstance instance = doc.Create.NewFamilyInstance(new XYZ(curve.Origin.X, curve.Origin.Y, level.ProjectElevation), symbol, level, StructuralType.NonStructural);
            // For example, an origin 12 ft up over a level at 10 ft gives an offset of 2 ft.
            double offset = curve.Origin.Z - level.ProjectElevation;     // the origin's height above the level
            var elevation = instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            // Uses the free host offset when the elevation parameter is missing or read-only. If
            // neither parameter exists, no offset is set.
            if (elevation == null || elevation.IsReadOnly) elevation = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            elevation?.Set(offset);
            // The angle, from 0 to 2π, turns the family's +Y onto the run's direction about the
            // vertical. A run along -X gives π/2, and a run along +Y skips the rotation.
            double angle = XYZ.BasisY.AngleOnPlaneTo(curve.Direction, XYZ.BasisZ);
            if (Math.Abs(angle) > 1e-9)
                ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateBound(new XYZ(curve.Origin.X, curve.Origin.Y, 0), new XYZ(curve.Origin.X, curve.Origin.Y, 1)), angle);
            // Writes the values after the rotation, and skips any names the family lacks.
            foreach (KeyValuePair<string, double> value in values)
                instance.LookupParameter(value.Key)?.Set(value.Value);
            instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment);
            return instance;
        }
        private static FamilyParameter AddLengthParameter(FamilyManager manager, string name, double millimetres)
        {
            // Adds an instance length in the Geometry group, with its default given in
            // millimetres.
            FamilyParameter parameter = manager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, isInstance: true);
            manager.Set(parameter, ToInternal(millimetres));
            return parameter;
        }

        private static FamilyParameter AddFormulaParameter(FamilyManager manager, string name, string formula)
        {
            // The formula names other parameters, so they must be added before this one. The
            // result is an instance length in the Constraints group.
            FamilyParameter parameter = manager.AddParameter(name, GroupTypeId.Constraints, SpecTypeId.Length, isInstance: true);
            manager.SetFormula(parameter, formula);
            return parameter;
        }

        private static void BindExtrusionEnds(FamilyManager manager, Extrusion extrusion, FamilyParameter start, FamilyParameter end)
        {
            // A null parameter leaves that end at its drawn value.
            if (start != null) manager.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM), start);
            if (end != null) manager.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), end);
        }

        /// <summary>
        /// Creates a horizontal sketch plane at the given height.
        /// </summary>
        private static SketchPlane CreateLevelPlane(Document doc, double height) => SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, height)));

        /// <summary>
        /// Draws a circle of the given radius about (x, 0, z) in a horizontal plane, made of two
        /// half arcs that together close the loop.
        /// </summary>
        private static CurveArrArray CircleProfile(double x, double z, double radius)
        {
            var center = new XYZ(x, 0, z);
            var loop = new CurveArray();
            loop.Append(Arc.Create(center, radius, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
            loop.Append(Arc.Create(center, radius, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
            var profile = new CurveArrArray();
            profile.Append(loop);
            return profile;
        }

        /// <summary>
        /// Unions the solids in list order, and a single solid is returned unchanged when its
        /// volume is positive. An empty list or a result with no volume gives null, which sends
        /// BuildFamily down the piece-by-piece path.
        /// </summary>
        private static Solid FuseSolids(System.Collections.Generic.List<Solid> solids)
        {
            if (solids.Count == 0) return null;
            try
            {
                Solid fused = solids[0];
                for (int i = 1; i < solids.Count; i++)
                    fused = BooleanOperationsUtils.ExecuteBooleanOperation(fused, solids[i], BooleanOperationsType.Union);
                return fused != null && fused.Volume > 0 ? fused : null;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // A solid that touches nothing breaks the union outright: the pieces go one by one.
                Log.Info("FastSupport: pieces not fused (" + ex.Message + ")");
                return null;
            }
        }

        private static void JoinTouching(Document doc, System.Collections.Generic.List<Element> pieces)
        {
            // The counts only feed the log line. firstError keeps the element types and message of
            // the first refusal.
            int joined = 0;
            int refused = 0;
            string firstError = null;
            // The tolerance is 1 mm, converted to internal feet.
            double tolerance = ToInternal(1);                      // 1 mm
            // Checks each unordered pair once, so n pieces give n(n-1)/2 checks; four pieces make
            // six.
            for (int first = 0; first < pieces.Count; first++)
                for (int second = first + 1; second < pieces.Count; second++)
                {
                    BoundingBoxXYZ firstBox = pieces[first].get_BoundingBox(null);
                    BoundingBoxXYZ secondBox = pieces[second].get_BoundingBox(null);
                    if (firstBox == null || secondBox == null) continue;
                    // Skips boxes more than 1 mm apart on any axis: a 0.5 mm gap is still tried, a
                    // 2 mm gap is not. Boxes that meet do not prove the solids meet, and a join
                    // that JoinGeometry refuses is counted as refused.
                    if (firstBox.Min.X > secondBox.Max.X + tolerance || secondBox.Min.X > firstBox.Max.X + tolerance ||
                        firstBox.Min.Y > secondBox.Max.Y + tolerance || secondBox.Min.Y > firstBox.Max.Y + tolerance ||
                        firstBox.Min.Z > secondBox.Max.Z + tolerance || secondBox.Min.Z > firstBox.Max.Z + tolerance) continue;
                    try { JoinGeometryUtils.JoinGeometry(doc, pieces[first], pieces[second]); joined++; }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        refused++;
                        firstError ??= pieces[first].GetType().Name + " + " + pieces[second].GetType().Name + ": " + ex.Message;
                    }
                }
            Log.Info(string.Format("FastSupport: {0} join(s), {1} refused{2}", joined, refused,
                firstError == null ? "" : " (" + firstError + ")"));
        }
        private static CurveArrArray PolygonProfile(double x, double z, List<double[]> outline)
        {
            // Places each outline point at x minus its first value, with its second value as y, at
            // height z. The last point joins back to the first.
            XYZ[] points = outline.Select(point => new XYZ(x - point[0], point[1], z)).ToArray();
            var loop = new CurveArray();
            for (int i = 0; i < points.Length; i++)
                loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Length]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            return profile;
        }

        /// <summary>
        /// A square profile of side <paramref name="size"/>, centred on (<paramref name="x"/>, 0)
        /// at height <paramref name="z"/>.
        /// </summary>
        private static CurveArrArray SquareProfile(double x, double z, double size)
        {
            double half = size / 2;
            // The corners run counter-clockwise seen from above, and the modulo closes the fourth
            // side back to the first corner.
            XYZ[] corners = new[]
            {
                new XYZ(x - half, -half, z), new XYZ(x + half, -half, z),
                new XYZ(x + half, half, z), new XYZ(x - half, half, z) };
            var loop = new CurveArray();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            return profile;
        }
    }
}
