/*
 * Reads the point clouds shown in the active Revit view and works on them in three ways: it
 * colours them through view overrides, it measures them against the faces of model elements to
 * build a deviation map, and it filters them by noise and by kind of object. RunDeviationMap and
 * RunPointFilter follow the same path. They pick a region, which is the section box or a box they
 * compute. ReadPointsInSlices and ReadSlice then fill flat x,y,z lists in model feet, helper
 * classes process them, and DeviationFile.Write stores the points as offsets from the region's
 * centre. PlaceCloud loads that file as a new point cloud type and instance, and RemovePointClouds
 * deletes such types and ends the view's temporary hide. The static knownFolders dictionary is
 * shared by RegisterFolder and ResolveFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using RevitBoard.Checks;
using RevitBoard.Storage;
using RevitBoard.Ui;

namespace Cancellation
{
    /// <summary>The Point checks (TormeTia): compare a point cloud with the model in 3D, and filter it.</summary>
    internal static class CloudChecks
    {
        /// <summary>
        /// Serves as the file extension of every file written here and as the engine passed to
        /// PointCloudType.Create. DeleteCloudTypes, ListLorreNiaCloudTypes and IsDeviationMap also
        /// match on it, so a type created under another identifier is neither recognised nor
        /// removed by this class.
        /// </summary>
        internal const string EngineIdentifier = "fcdev";
        /// <summary>
        /// Sub-folders of the output folder, one per kind of result; ResolveFile searches both when
        /// a map file is not at its recorded path.
        /// </summary>
        private const string PointDeviationFolder = "PointDeviation";
        private const string PointFilterFolder = "PointFilter";

        // --- the point cloud itself ---

        /// <summary>The colour mode of a point cloud, as Revit names it.</summary>
        private static PointCloudColorMode ToRevitColourMode(CloudColourMode mode)
        {
            // Maps the panel's colouring to Revit's mode. AsScanned and any unlisted value become
            // NoOverride, so the cloud keeps its scanned colours.
            switch (mode)
            {
                case CloudColourMode.Single:
                    return PointCloudColorMode.FixedColor;
                case CloudColourMode.Elevation:
                    return PointCloudColorMode.Elevation;
                case CloudColourMode.Intensity:
                    return PointCloudColorMode.Intensity;
                case CloudColourMode.Normals:
                    return PointCloudColorMode.Normals;
                default:
                    return PointCloudColorMode.NoOverride;
            }
        }

        /// <summary>
        /// Inverse of ToRevitColourMode for the four named modes; NoOverride and any other Revit
        /// mode read back as AsScanned.
        /// </summary>
        private static CloudColourMode ToCloudColourMode(PointCloudColorMode mode)
        {
            switch (mode)
            {
                case PointCloudColorMode.FixedColor:
                    return CloudColourMode.Single;
                case PointCloudColorMode.Elevation:
                    return CloudColourMode.Elevation;
                case PointCloudColorMode.Intensity:
                    return CloudColourMode.Intensity;
                case PointCloudColorMode.Normals:
                    return CloudColourMode.Normals;
                default:
                    return CloudColourMode.AsScanned;
            }
        }

        /// <summary>Every point cloud shown in the active view, with how it is coloured there.</summary>
        internal static List<CloudInfo> ListPointClouds(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            List<CloudInfo> clouds = new List<CloudInfo>();
            // Without an active view the list comes back empty rather than as an error text.
            if (view == null) return clouds;
            PointCloudOverrides overrides = null;
            // Reading the overrides can throw for a view that does not offer them; every cloud is
            // then reported as AsScanned.
            try { overrides = view.GetPointCloudOverrides(); }
            catch { }
            // The view id restricts the collector to the clouds visible in that view, deviation
            // maps and filtered clouds included.
            foreach (PointCloudInstance cloud in new FilteredElementCollector(doc, view.Id).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>())
            {
                CloudColourMode mode = CloudColourMode.AsScanned;
                // Reads the override set on the whole instance. A failure for one cloud leaves
                // that cloud at AsScanned and does not stop the listing.
                try { if (overrides != null) mode = ToCloudColourMode(overrides.GetPointCloudScanOverrideSettings(cloud.Id).ColorMode); }
                catch { }
                // The name comes from the cloud's type and falls back to the instance name when
                // the type cannot be found. IsDeviationMap lets the panel tell maps apart from
                // scans.
                clouds.Add(new CloudInfo
                {
                    Id = cloud.Id.ToString(),
                    Name = doc.GetElement(cloud.GetTypeId())?.Name ?? cloud.Name,
                    SupportsOverrides = cloud.SupportsOverrides,
                    IsDeviationMap = IsDeviationMap(doc, cloud),
                    Mode = mode
                });
            }
            return clouds;
        }

        private static Color ParseColour(string text, Color fallback)
        {
            try
            {
                // A missing "#" is added, so "1E5ADC" and "#1E5ADC" both parse to R=0x1E, G=0x5A,
                // B=0xDC.
                System.Windows.Media.Color colour = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    text.StartsWith("#", StringComparison.Ordinal) ? text : "#" + text);
                // The alpha channel is dropped because Revit's Color holds only red, green and
                // blue.
                return new Color(colour.R, colour.G, colour.B);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Colour the ticked point clouds by the chosen colouring. Applied as a view override: it
        /// follows the view and goes back with the view's reset. A single colour fills both ends of a
        /// fixed colouring; elevation and intensity run between the two colours given.
        /// </summary>
        internal static string ApplyPointCloudColours(UIDocument uiDoc, CloudColourRequest request)
        {
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            if (view == null) return "Open a view first.";
            // Ids that do not resolve to a point cloud instance are dropped by OfType, so an
            // all-stale list ends in the message below.
            List<PointCloudInstance> clouds = request.CloudIds.Select(id => doc.GetElement(ToElementId(id))).OfType<PointCloudInstance>().ToList();
            if (clouds.Count == 0) return "Tick at least one point cloud.";

            // A single transaction covers every cloud, so either all the overrides stick or, after
            // the rollback below, none of them do.
            using (Transaction transaction = new Transaction(doc, "LorreNia: point cloud colours"))
            {
                transaction.Start();
                try
                {
                    PointCloudOverrides overrides = view.GetPointCloudOverrides();
                    foreach (PointCloudInstance cloud in clouds)
                    {
                        // A cloud that cannot take overrides is skipped without notice, yet it is
                        // still counted in the log line at the end.
                        if (!cloud.SupportsOverrides) continue;
                        // Visible is forced on, so a cloud hidden by an earlier override shows
                        // again when it is coloured.
                        PointCloudOverrideSettings settings = new PointCloudOverrideSettings { ColorMode = ToRevitColourMode(request.Mode), Visible = true };
                        if (request.Mode == CloudColourMode.Single)
                        {
                            // Both ends get the same colour, which makes the fixed colouring
                            // uniform. When the text does not parse, the fallback is used instead.
                            Color colour = ParseColour(request.Colour1, new Color(0xFF, 0x78, 0x00));
                            settings.SetModeOverride(PointCloudColorMode.FixedColor, new PointCloudColorSettings(colour, colour));
                        }
                        else if (request.Mode == CloudColourMode.Elevation || request.Mode == CloudColourMode.Intensity)
                        {
                            // The first colour is the low end of the gradient and the second the
                            // high end. Normals and AsScanned get no mode settings, only the mode
                            // itself.
                            settings.SetModeOverride(ToRevitColourMode(request.Mode), new PointCloudColorSettings(
                                ParseColour(request.Colour1, new Color(0x1E, 0x5A, 0xDC)), ParseColour(request.Colour2, new Color(0xE6, 0x28, 0x28))));
                        }
                        overrides.SetPointCloudScanOverrideSettings(cloud.Id, settings);
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.RollBack();
                    Log.Write("point cloud colours: " + e.Message);
                    // The message names the view template when one is assigned, because the
                    // template may control the point cloud overrides and make the change fail.
                    return view.ViewTemplateId != ElementId.InvalidElementId
                        ? "The view template of \"" + view.Name + "\" may hold the point cloud colours: " + e.Message
                        : "The colours could not be set: " + e.Message;
                }
            }
            Log.Write(string.Format(
                "point cloud colours: {0} {1} {2} on {3} cloud(s) in \"{4}\"",
                request.Mode, request.Colour1, request.Colour2, clouds.Count, view.Name));
            // Null means success; any string returned is a message for the user. PlaceCloud and
            // RemovePointClouds keep the same convention.
            return null;
        }

        // --- the map: measure it against the model ---

        /// <summary>Whether a cloud is a deviation map, by the engine and the name LorreNia gave its type.</summary>
        internal static bool IsDeviationMap(Document doc, PointCloudInstance cloud) =>
            doc.GetElement(cloud.GetTypeId()) is PointCloudType type
            && string.Equals(type.EngineIdentifier, EngineIdentifier, StringComparison.OrdinalIgnoreCase)
            && (type.Name ?? "").IndexOf("eviation", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The clouds in a view, the deviation maps left out.</summary>
        private static List<PointCloudInstance> ScansInView(Document doc, View view) =>
            new FilteredElementCollector(doc, view.Id).OfClass(typeof(PointCloudInstance))
                .Cast<PointCloudInstance>().Where(cloud => !IsDeviationMap(doc, cloud)).ToList();

        /// <summary>
        /// The elements the deviations are measured against: the selected model elements when there
        /// are any, else the model elements shown in the view. Without a section box, a view of more
        /// than 3000 elements is refused.
        /// </summary>
        private static List<Element> ElementsToCompare(UIDocument uiDoc, View view, BoundingBoxXYZ sectionBox, out string comparedWith, out string error)
        {
            Document doc = uiDoc.Document;
            error = null;
            // A selection wins over the view. Only elements that pass IsModelGeometry count, so
            // selecting only annotations or clouds falls back to the whole view.
            List<Element> selected = uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(IsModelGeometry).ToList();
            if (selected.Count > 0) { comparedWith = string.Format("the {0} selected element(s)", selected.Count); return selected; }
            // WhereElementIsNotElementType keeps types out, and IsModelGeometry excludes them as
            // well.
            List<Element> shown = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().Where(IsModelGeometry).ToList();
            comparedWith = sectionBox != null ? "the elements in the section box" : "the elements shown in the view";
            // The list is still returned together with the error. The caller stops on the error,
            // so the 3000 limit applies only when no section box narrows the work.
            if (sectionBox == null && shown.Count > 3000)
                error = string.Format(
                    "The view shows {0} elements: select the ones to compare, or turn on a section box round the part to check.",
                    shown.Count);
            return shown;
        }

        /// <summary>The faces of some elements: every triangle, the element it belongs to, and its normal when asked.</summary>
        private static void CollectTriangles(List<Element> elements, List<double> vertices, List<int> owners, List<double> normals = null)
        {
            // Fine detail is used so the triangles follow the modelled shape as closely as Revit
            // gives it. References are not needed because only coordinates are read.
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            // The loop index is stored as each triangle's owner. DeviationMath reports nearest
            // elements by this index, so the list passed in must be the same list, in the same
            // order, that the caller later uses for perElement.
            for (int index = 0; index < elements.Count; index++)
            {
                var solids = new List<Solid>();
                // An element whose geometry cannot be read contributes no triangles and is
                // otherwise ignored.
                try { ClashDetector.CollectSolids(elements[index].get_Geometry(options), solids); }
                catch { }
                foreach (Solid solid in solids) foreach (Face face in solid.Faces)
                {
                    Mesh mesh;
                    // 0.5 is the level of detail given to Face.Triangulate, on its scale from 0
                    // (coarsest) to 1 (finest).
                    try { mesh = face.Triangulate(0.5); }
                    catch { continue; }               // some faces do not triangulate
                    if (mesh == null) continue;
                    XYZ faceNormal = (face as PlanarFace)?.FaceNormal;   // planar faces: the usual case
                    for (int t = 0; t < mesh.NumTriangles; t++)
                    {
                        MeshTriangle triangle = mesh.get_Triangle(t);
                        XYZ a = triangle.get_Vertex(0), b = triangle.get_Vertex(1), c = triangle.get_Vertex(2);
                        // vertices gets nine doubles per triangle (a, b, c), owners one int per
                        // triangle, and normals, when asked for, three doubles per triangle.
                        // Triangle t therefore starts at vertices[t*9].
                        foreach (XYZ vertex in new[] { a, b, c }) { vertices.Add(vertex.X); vertices.Add(vertex.Y); vertices.Add(vertex.Z); }
                        owners.Add(index);
                        if (normals == null) continue;
                        // On a curved face, the face's own normal at the triangle's middle.
                        XYZ normal = faceNormal;
                        // On a non-planar face, the triangle's centroid is projected onto the face
                        // and the normal is taken at that UV point. A failed projection leaves
                        // normal null for the fallback below.
                        if (normal == null)
                            try { UV uv = face.Project((a + b + c) / 3)?.UVPoint; if (uv != null) normal = face.ComputeNormal(uv); }
                            catch { }
                        if (normal == null)
                        {
                            XYZ cross = (b - a).CrossProduct(c - a);          // flat, or it could not be asked
                            // The cross product follows the vertex order. A degenerate triangle,
                            // with a length of 1e-12 or less, is given BasisZ so that no zero
                            // vector is normalised.
                            normal = cross.GetLength() > 1e-12 ? cross.Normalize() : XYZ.BasisZ;
                        }
                        normals.Add(normal.X); normals.Add(normal.Y); normals.Add(normal.Z);
                    }
                }
            }
        }

        /// <summary>Measure the view's point cloud against the elements compared, and write the map.</summary>
        internal static DeviationResult RunDeviationMap(UIDocument uiDoc, DeviationRequest request)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            var result = new DeviationResult();
            if (view == null) { result.Error = "Open a view first."; return result; }
            List<PointCloudInstance> clouds = ScansInView(doc, view);
            if (clouds.Count == 0) { result.Error = "No point cloud is shown in the active view."; return result; }
            // The missing map measures out to MissingMm and the other maps to SearchMm. For
            // example, 50 mm becomes 50/304.8 ≈ 0.164 ft, which Revit's internal units require.
            bool missingMode = request.Mode == DeviationMode.Missing;
            double footPerMm = 1.0 / 304.8;       // the settings are in millimetres
            double range = (missingMode ? request.MissingMm : request.SearchMm) * footPerMm;
            result.Mode = request.Mode;
            result.MissingMm = request.MissingMm;

            // A section box exists only on a 3D view with the box turned on. Its Min and Max are
            // in the box's own frame, and Transform takes that frame to the model.
            BoundingBoxXYZ sectionBox = (view as View3D)?.IsSectionBoxActive ?? false ? ((View3D)view).GetSectionBox() : null;
            List<Element> elements = ElementsToCompare(uiDoc, view, sectionBox, out result.ComparedWith, out result.Error);
            if (result.Error != null) return result;
            // With a section box the part is that box and keeps its rotation. Without one it is
            // the union of the element boxes grown by the range, with no transform.
            var (partMin, partMax, partTransform) = MeasuredPart(sectionBox, elements, range);   // the part measured, in its own frame
            // Elements whose box, grown by the range, misses the part are dropped before
            // triangulation. Without a section box none are dropped, because the part encloses all
            // their boxes.
            elements = elements.Where(e => BoxesOverlap(e.get_BoundingBox(null), partMin, partMax, partTransform, range)).ToList();
            if (elements.Count == 0) { result.Error = "No model element near the part of the scan checked."; return result; }
            var vertices = new List<double>(); var owners = new List<int>(); var normals = new List<double>();
            CollectTriangles(elements, vertices, owners, normals);
            if (owners.Count == 0) { result.Error = "The elements compared have no 3D shape."; return result; }
            var measure = new DeviationMath(vertices, owners, range, normals);
            long modelMs = watch.ElapsedMilliseconds;

            List<double> points = new List<double>();
            // MaxPoints is shared evenly across the clouds with a floor of 10,000. For example,
            // 2,000,000 over 3 clouds gives 666,666 each, while 20,000 over 4 gives 10,000 rather
            // than 5,000.
            int perCloud = Math.Max(10_000, request.MaxPoints / clouds.Count);
            // Colours are read only for the missing map; with null, ReadSlice does not collect
            // them at all.
            var cloudColours = missingMode ? new List<int>() : null;     // the cloud's own colours, for the missing map
            // Spacing is held to at least 0.5 mm before conversion to feet, so a zero or negative
            // setting cannot reach GetPoints.
            foreach (PointCloudInstance cloud in clouds) ReadPointsInSlices(cloud, partMin, partMax, partTransform, Math.Max(0.5, request.SpacingMm) * footPerMm, perCloud, points, cloudColours);
            // points is a flat list of x,y,z, so each point takes three entries.
            result.PointsRead = points.Count / 3;
            if (result.PointsRead == 0) { result.Error = "The point cloud has no point in the part checked (section box / elements)."; return result; }
            long readMs = watch.ElapsedMilliseconds;

            float[] deviations = new float[result.PointsRead];
            int[] nearest = new int[result.PointsRead];
            // For each point, Measure fills a signed deviation in feet and the index of the
            // nearest element in the elements list. The loop below treats NaN as a point past the
            // range.
            measure.Measure(points, deviations, nearest);
            long measureMs = watch.ElapsedMilliseconds;

            // Where the points came out, element by element.
            var perElement = elements.Select(e => new ElementDeviation
            {
                Id = e.Id.ToString(),
                UniqueId = e.UniqueId,
                Category = e.Category?.Name,
                Type = doc.GetElement(e.GetTypeId())?.Name ?? e.Name
            }).ToList();
            // Running per-element sums, indexed like perElement, turned into means once every
            // point has been counted.
            var sums = new double[elements.Count];
            // Points are written as float offsets from this centre rather than as absolute feet,
            // which keeps the values small. PlaceCloud puts the instance back at the same origin.
            XYZ origin = BoxCentre(partMin, partMax, partTransform);
            var mapPoints = new List<float>(); var mapColours = new List<int>(); var mapDeviations = new List<float>(); var mapElements = new List<int>();
            // Indexed by the band DeviationMath.Band returns: 0 good, 1 warn, 2 bad.
            int[] bandColours = { request.GoodColour, request.WarnColour, request.BadColour }; double sum = 0, sumAbs = 0;
            // Starting the extremes at opposite limits lets the first measured point set both of
            // them.
            result.MinMm = double.MaxValue; result.MaxMm = double.MinValue;
            // MaxMm starts at 0, not MinValue, because it keeps the signed value of largest
            // magnitude rather than the largest value.
            foreach (ElementDeviation deviation in perElement) { deviation.MinMm = double.MaxValue; deviation.MaxMm = 0; }
            // Cells already holding a far point shown in the heat map, so that at most one far
            // point is drawn per cell.
            var farCells = new HashSet<long>();                 // the cells the far points already shown fall in
            // The far cell is never smaller than the read spacing. For example, SpacingMm 10 with
            // FarSpacingMm 100 gives 100 mm cells.
            double farCell = Math.Max(request.SpacingMm, request.FarSpacingMm) * footPerMm;
            // Each point ends in one of three places. In the missing map every point past the
            // range is drawn. In the heat map those points are thinned to one per far cell. In the
            // band map they are left out.
            for (int i = 0; i < deviations.Length; i++)
            {
                if (float.IsNaN(deviations[i]))
                {
                    // Past the range: every point in the missing map, one per cell in the heat map.
                    if (missingMode) { mapPoints.Add((float)(points[i * 3] - origin.X)); mapPoints.Add((float)(points[i * 3 + 1] - origin.Y)); mapPoints.Add((float)(points[i * 3 + 2] - origin.Z)); mapColours.Add(request.MissingColour); mapDeviations.Add(float.NaN); mapElements.Add(-1); result.Missing++; }
                    else if (request.Heat)
                    {
                        // Cell indices are taken relative to the map origin. A point 250 mm along
                        // x from it with 100 mm cells lands in cell floor(2.5) = 2, and one 30 mm
                        // before it lands in cell -1.
                        long cellX = (long)Math.Floor((points[i * 3] - origin.X) / farCell);
                        long cellY = (long)Math.Floor((points[i * 3 + 1] - origin.Y) / farCell);
                        long cellZ = (long)Math.Floor((points[i * 3 + 2] - origin.Z) / farCell);
                        // Each index is masked to its low 21 bits and the three are packed into
                        // one long at bits 0, 21 and 42. HashSet.Add returns false when the cell
                        // was already used, and the point is then skipped.
                        if (!farCells.Add((cellX & 0x1FFFFF) | ((cellY & 0x1FFFFF) << 21) | ((cellZ & 0x1FFFFF) << 42))) continue;
                        mapPoints.Add((float)(points[i * 3] - origin.X)); mapPoints.Add((float)(points[i * 3 + 1] - origin.Y)); mapPoints.Add((float)(points[i * 3 + 2] - origin.Z));
                        // Far points carry NaN as their deviation and -1 as their element, which
                        // marks them as unmeasured in the file.
                        mapColours.Add(request.FarColour); mapDeviations.Add(float.NaN); mapElements.Add(-1); result.FarShown++;
                    }
                    continue;
                }
                // Converts feet back to millimetres. A negative value is counted as inside the
                // element just below.
                double mm = deviations[i] / footPerMm;                     // point minus the element, in millimetres
                ElementDeviation element = perElement[nearest[i]];
                element.Points++; sums[nearest[i]] += mm; element.MinMm = Math.Min(element.MinMm, mm);
                // Keeps the signed deviation of largest magnitude, so -12 mm replaces +8 mm.
                if (Math.Abs(mm) > Math.Abs(element.MaxMm)) element.MaxMm = mm;
                if (mm < 0) { element.Inside++; result.Inside++; }
                // Band is 0 up to GoodMm, 1 up to WarnMm, and any other value falls into the bad
                // branch.
                int band = DeviationMath.Band(mm, request.GoodMm, request.WarnMm);
                if (band == 0) { element.Good++; result.Good++; } else if (band == 1) { element.Warn++; result.Warn++; } else { element.Bad++; result.Bad++; }
                sum += mm; sumAbs += Math.Abs(mm); result.MinMm = Math.Min(result.MinMm, mm); result.MaxMm = Math.Max(result.MaxMm, mm);
                mapPoints.Add((float)(points[i * 3] - origin.X)); mapPoints.Add((float)(points[i * 3 + 1] - origin.Y)); mapPoints.Add((float)(points[i * 3 + 2] - origin.Z));
                // The missing map keeps each point's scanned colour (cloudColours is aligned with
                // points). Heat colours by the deviation across ±HeatRangeMm, and the band map
                // uses the band's colour.
                mapColours.Add(missingMode ? cloudColours[i] : request.Heat ? DeviationMath.Heat(mm, request.HeatRangeMm) : bandColours[band]);
                mapDeviations.Add((float)mm); mapElements.Add(nearest[i]);
            }
            // Points within range equal everything drawn minus the far and missing points, since
            // those two are the only unmeasured entries.
            result.PointsKept = mapColours.Count - result.FarShown - result.Missing;
            // A heat map that would show only grey far points is refused here as well.
            if (result.PointsKept == 0 && result.Missing == 0)
            { result.Error = string.Format("No scan point within {0:0} mm of the elements compared.", request.SearchMm); return result; }
            // A report of every point missing, with no point on the model, has neither extreme.
            if (result.PointsKept == 0) { result.MinMm = result.MaxMm = 0; }
            // The mean of the absolute deviations as well: deviations either way cancel out in the plain sum.
            result.MeanMm = result.PointsKept == 0 ? 0 : sum / result.PointsKept;
            // Means are taken over the points within range only; unmeasured points are not part of
            // the division.
            result.MeanAbsMm = result.PointsKept == 0 ? 0 : sumAbs / result.PointsKept;
            // The deviations are grouped into places using the band limits and the nearest
            // elements, and those places feed the panel and the counts in the log line.
            result.Regions = DeviationRegions.Find(points, deviations, request.GoodMm, request.WarnMm, 30, nearest, perElement);
            // Elements with no point near them keep their default mean and are left out of
            // PerElement just below.
            for (int i = 0; i < perElement.Count; i++) if (perElement[i].Points > 0) perElement[i].MeanMm = sums[i] / perElement[i].Points;
            // Worst first: the lowest share within GoodMm comes first, and on a tie the one with
            // the largest absolute deviation.
            result.PerElement = perElement.Where(e => e.Points > 0)
                             .OrderBy(e => e.GoodPercent).ThenByDescending(e => Math.Abs(e.MaxMm)).ToList();
            result.Elements = result.PerElement.Count;

            // The name begins with the prefix ListLorreNiaCloudTypes searches for and contains
            // "Deviation", which is what IsDeviationMap looks for.
            string mapName = "LorreNia - " + AuthorName(request.Author) + " - Deviation " + TimeStamp(), path;
            // The file name is the user's tag, a timestamp to the second and the engine extension,
            // inside the PointDeviation folder.
            path = Path.Combine(OutputFolder(request.Folder, PointDeviationFolder),
                                string.Format("deviation-{0}{1:yyyyMMdd-HHmmss}.{2}", TagPrefix(request.UserTag), DateTime.Now, EngineIdentifier));
            // Deviations and element indices are stored beside the colours so that
            // RecolourDeviationMap can recolour without measuring again. Kinds are not stored for
            // a map.
            DeviationFile.Write(path, origin.X, origin.Y, origin.Z, mapPoints, mapColours, mapDeviations, null, mapElements);
            // Only the identity of every compared element is kept, without counts, so the panel
            // can list them after a recolour.
            result.AllElements = perElement.Select(e => new ElementDeviation { Id = e.Id, UniqueId = e.UniqueId, Category = e.Category, Type = e.Type }).ToList();
            result.FilePath = path;
            // request.Replace names a previous map type to delete in the same transaction.
            // Originals are hidden only when asked for, and their ids come back so they can be
            // shown again.
            result.Error = PlaceCloud(doc, view, path, origin, mapName, request.Replace, request.HideOriginals ? clouds : null, out result.MapId, out result.HiddenClouds);
            if (result.Error != null) return result;
            result.MapName = mapName;
            result.Milliseconds = watch.ElapsedMilliseconds;
            Log.Write(
                $"deviation map: {result.ComparedWith}: {elements.Count} element(s), {owners.Count} triangles ({modelMs} ms); {clouds.Count} cloud(s), " +
                $"{result.PointsRead} points read ({readMs - modelMs} ms), measured ({measureMs - readMs} ms); {result.PointsKept} kept within {request.SearchMm} mm: " +
                $"{result.Good} within ±{request.GoodMm} mm, {result.Warn} within ±{request.WarnMm} mm, {result.Bad} beyond, {result.Inside} inside; " +
                $"mean {result.MeanMm:0.0} (either way {result.MeanAbsMm:0.0}) mm, {result.MinMm:0.0} .. {result.MaxMm:0.0} mm; " +
                $"{(request.Heat ? $"heat ±{request.HeatRangeMm} mm, {result.FarShown} far points grey (1 per {request.FarSpacingMm} mm)" : missingMode ? $"missing: {result.Missing} points farther than {request.MissingMm} mm" : "bands")}; " +
                $"places: {result.Regions.Count(r => r.Kind == RegionKind.Red)} red, {result.Regions.Count(r => r.Kind == RegionKind.YellowRed)} yellow+red, " +
                $"{result.Regions.Count(r => r.Kind == RegionKind.Missing)} missing; {result.Milliseconds} ms; \"{mapName}\" {path}");
            // The log lists only the 30 worst elements, in the order of PerElement.
            foreach (ElementDeviation deviation in result.PerElement.Take(30))
                Log.Write($"deviation map:   {deviation.Category} {deviation.Id} '{deviation.Type}': {deviation.Points} points, {deviation.GoodPercent:0}% within {request.GoodMm} mm, mean {deviation.MeanMm:0.0}, max {deviation.MaxMm:0.0} mm");
            return result;
        }

        /// <summary>Re-colour an existing map's file and load it: no re-measure, just the colours redone.</summary>
        internal static DeviationResult RecolourDeviationMap(UIDocument uiDoc, DeviationRequest request, DeviationResult previous)
        {
            // Recolours from the previous map's file alone. Nothing is read from the scan again
            // and nothing is measured again.
            Stopwatch watch = Stopwatch.StartNew();
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            // The previous result must carry a file path that still exists. ResolveFile can search
            // elsewhere, but it is not used here.
            if (previous == null || previous.FilePath == null || !File.Exists(previous.FilePath))
                return new DeviationResult { Error = "The map's file is not there any more: press Make deviation map." };
            double originX, originY, originZ;
            float[] positions, deviations;
            int[] colours, elementIndex;
            byte[] kinds;
            // A file without stored deviations cannot be recoloured, and the user is asked to make
            // the map again.
            if (!DeviationFile.Read(previous.FilePath, out originX, out originY, out originZ, out positions, out colours, out deviations, out kinds, out elementIndex) || deviations == null)
                return new DeviationResult { Error = "This map was made before 0.15 and keeps no deviations: press Make deviation map once." };
            // Counts that depend on measuring are taken from the previous result, which the
            // recolour cannot recompute.
            var result = new DeviationResult
            {
                PointsRead = previous.PointsRead, ComparedWith = previous.ComparedWith, HiddenClouds = previous.HiddenClouds.ToList(),
                AllElements = previous.AllElements, Regions = previous.Regions, MissingMm = previous.MissingMm
            };
            var mapPoints = new List<float>(); var mapColours = new List<int>(); var mapDeviations = new List<float>(); var mapElements = new List<int>();
            // DeviationColours.Apply fills the map lists and the colour counts in result from the
            // stored deviations and the new request.
            DeviationColours.Apply(request, positions, deviations, elementIndex, result, mapPoints, mapColours, mapDeviations, mapElements);
            if (mapColours.Count == 0) { result.Error = "No point to show."; return result; }
            string mapName = "LorreNia - " + AuthorName(request.Author) + " - Deviation " + TimeStamp();
            // The new file goes into the folder of the previous one under a new timestamped name;
            // the previous file stays on disk.
            string outPath = Path.Combine(Path.GetDirectoryName(previous.FilePath),
                string.Format("deviation-{0}{1:yyyyMMdd-HHmmss}.{2}", TagPrefix(request.UserTag), DateTime.Now, EngineIdentifier));
            DeviationFile.Write(outPath, originX, originY, originZ, mapPoints, mapColours, mapDeviations, null, mapElements);
            result.FilePath = outPath;
            // previous.MapId is passed as the type to replace, so the old map leaves the model in
            // the same transaction. No clouds are hidden, so hidden comes back empty.
            result.Error = PlaceCloud(doc, view, outPath, new XYZ(originX, originY, originZ), mapName, previous.MapId, null, out result.MapId, out List<string> hidden);
            if (result.Error != null) return result;
            // Union keeps the clouds hidden by the first map in the list, so that they can still
            // be shown again later.
            result.HiddenClouds = result.HiddenClouds.Union(hidden).ToList();

            result.MapName = mapName;
            result.Milliseconds = watch.ElapsedMilliseconds;
            Log.Write(string.Format("deviation map recoloured: {0} mm, {1} points shown ({2} grey); {3} ms; \"{4}\"",
                request.Heat ? string.Format("heat ±{0}", request.HeatRangeMm) : string.Format("bands ±{0}/±{1}", request.GoodMm, request.WarnMm),
                mapColours.Count, result.FarShown, result.Milliseconds, mapName));
            return result;
        }

        // --- the point cloud filtered ---

        /// <summary>
        /// Filter the view's point clouds: take out the noise, keep the kinds of object ticked (ceiling
        /// devices read again round each ceiling found), and load what is kept as a cloud of its own.
        /// </summary>
        internal static FilterResult RunPointFilter(UIDocument uiDoc, FilterRequest request)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            var result = new FilterResult();
            if (view == null) { result.Error = "Open a view first."; return result; }
            // With no kinds ticked, noise removal must be on, otherwise there is nothing to do.
            bool byKind = request.Kinds != null && request.Kinds.Count > 0;
            if (!byKind && !request.Noise) { result.Error = "Tick Remove noise or at least one kind of object."; return result; }
            // Filtered clouds from earlier runs count as scans and are read again, because only
            // names containing "eviation" are taken for maps.
            List<PointCloudInstance> clouds = ScansInView(doc, view);
            if (clouds.Count == 0) { result.Error = "No point cloud is shown in the active view."; return result; }
            double footPerMm = 1.0 / 304.8;       // the settings are in millimetres
            // Same section box test as the deviation map. Here the region is the box itself, with
            // no margin added.
            BoundingBoxXYZ sectionBox = (view as View3D)?.IsSectionBoxActive ?? false ? ((View3D)view).GetSectionBox() : null;

            XYZ min, max;
            Transform transform;
            if (sectionBox != null)
            {
                min = sectionBox.Min; max = sectionBox.Max; transform = sectionBox.Transform;
                result.Region = "the section box";
            }
            else
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                // Without a section box the region is the union of the clouds' bounding boxes in
                // model axes, so transform stays null.
                foreach (PointCloudInstance cloud in clouds)
                {
                    BoundingBoxXYZ box = cloud.get_BoundingBox(null);
                    if (box == null) continue;
                    minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y); minZ = Math.Min(minZ, box.Min.Z);
                    maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y); maxZ = Math.Max(maxZ, box.Max.Z);
                }
                // If no cloud has a bounding box, the minimum stays above the maximum and the
                // filter stops here.
                if (minX > maxX) { result.Error = "The point clouds have no extent."; return result; }
                min = new XYZ(minX, minY, minZ); max = new XYZ(maxX, maxY, maxZ); transform = null;
                result.Region = "the whole point cloud(s) (no section box)";
            }

            List<double> points = new List<double>(); List<int> colours = new List<int>();
            // The budget is split across clouds as in RunDeviationMap, with at least 10,000 points
            // per cloud.
            int perCloud = Math.Max(10_000, request.MaxPoints / clouds.Count);
            // Colours are always read here, because they are written into the filtered cloud
            // unless colouring by kind replaces them.
            foreach (PointCloudInstance cloud in clouds) ReadPointsInSlices(cloud, min, max, transform, Math.Max(0.5, request.ReadSpacingMm) * footPerMm, perCloud, points, colours);
            result.Read = points.Count / 3;
            if (result.Read == 0) { result.Error = "The point cloud has no point in " + result.Region + "."; return result; }
            long readMs = watch.ElapsedMilliseconds;
            var steps = new List<string>();

            if (request.Noise)
            {
                (double radiusMm, int neighbours) = PointNoise.Settings(request.NoiseLevel, request.ReadSpacingMm);
                // PointNoise.Settings turns the level and the read spacing into a radius and a
                // neighbour count. Isolated flags the points whose neighbourhood is too sparse.
                bool[] isolated = PointNoise.Isolated(points, radiusMm * footPerMm, neighbours);
                var keptPoints = new List<double>(points.Count);
                var keptColours = new List<int>(colours.Count);
                // Copies the points that are not flagged, keeping points and colours aligned entry
                // for entry.
                for (int i = 0; i < isolated.Length; i++)
                {
                    if (isolated[i]) continue;
                    keptPoints.Add(points[i * 3]); keptPoints.Add(points[i * 3 + 1]); keptPoints.Add(points[i * 3 + 2]);
                    keptColours.Add(colours[i]);
                }
                // The level is clamped to 1..5 before indexing Names, so an out-of-range level
                // names the nearest end.
                steps.Add(string.Format("noise {0} -{1:N0} points",
                    PointNoise.Names[Math.Max(1, Math.Min(5, request.NoiseLevel)) - 1].ToLowerInvariant(), points.Count / 3 - keptColours.Count));
                points = keptPoints;
                colours = keptColours;
                if (colours.Count == 0) { result.Error = "Every point was taken for noise: choose a lighter level."; return result; }
            }

            // Level elevations in feet, from the whole document and not only the view, which
            // ObjectFinder uses to sort points by storey.
            List<double> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(level => level.Elevation).ToList();
            // Saves the points after noise removal, before the kinds are found.
            if (request.KeepPoints) KeepPointsForTuning(points, colours, levels, "filter-points");
            // When no kind is ticked, every point stays kind 0, which is the only kind selected
            // further down.
            byte[] kinds = new byte[colours.Count];
            // One count per kind, indexed by the ObjectKind value cast to int.
            int[] kindCounts = new int[14];
            string findReport = "no kind ticked";
            List<CeilingFace> ceilings = new List<CeilingFace>();
            if (byKind) kinds = ObjectFinder.Find(points, levels, out kindCounts, out findReport, out ceilings);
            // found marks where the first read ends. Points appended from the closer ceiling read
            // get indices at or past it.
            int found = kinds.Length;
            var allKinds = new List<byte>(kinds);

            // The devices on the ceilings: read again, closer, just round each ceiling found.
            if (byKind && request.Kinds.Any(ObjectFinder.IsCeilingDevice))
            {
                // A ticked ceiling device with no ceiling found is reported in the steps instead
                // of failing the run.
                if (ceilings.Count == 0) steps.Add("no ceiling found for the ceiling devices");
                else
                {
                    var ceilingPoints = new List<double>(); var ceilingColours = new List<int>();
                    // The ceilings' total plan area in mm², taken from their X and Y extents in
                    // feet.
                    double ceilingArea = ceilings.Sum(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)) / (footPerMm * footPerMm);
                    // The spacing grows with the area so the closer read stays within budget. For
                    // example, 1e8 mm² with MaxPoints 2,000,000 gives √(1.5e8/2e6) ≈ 8.7 mm, used
                    // unless DeviceSpacingMm is larger.
                    double deviceSpacing = Math.Max(request.DeviceSpacingMm, Math.Sqrt(1.5 * ceilingArea / Math.Max(100000, request.MaxPoints)));
                    // Null without a section box, in which case the ceiling points are not
                    // trimmed.
                    Transform toBox = transform?.Inverse;
                    foreach (CeilingFace ceiling in ceilings)
                    {
                        // Reads a slab from 350 mm below to 250 mm above the ceiling over its plan
                        // extent, in model axes because the frame passed is null.
                        XYZ low = new XYZ(ceiling.X0, ceiling.Y0, ceiling.Z - 350 * footPerMm);
                        XYZ high = new XYZ(ceiling.X1, ceiling.Y1, ceiling.Z + 250 * footPerMm);
                        // Each ceiling gets the share of MaxPoints that matches its share of the
                        // area, split across the clouds, with at least 10,000 points.
                        double share = (ceiling.X1 - ceiling.X0) * (ceiling.Y1 - ceiling.Y0) / (footPerMm * footPerMm) / Math.Max(1.0, ceilingArea);
                        int ceilingMax = Math.Max(10_000, (int)(request.MaxPoints * share / clouds.Count));
                        foreach (PointCloudInstance cloud in clouds) ReadPointsInSlices(cloud, low, high, null, deviceSpacing * footPerMm, ceilingMax, ceilingPoints, ceilingColours);
                    }
                    // The slabs follow the ceilings, not the section box, so points outside the
                    // box are dropped here by testing in the box's frame.
                    if (toBox != null)
                    {
                        var insidePoints = new List<double>(ceilingPoints.Count);
                        var insideColours = new List<int>(ceilingColours.Count);
                        for (int i = 0; i < ceilingColours.Count; i++)
                        {
                            XYZ inBox = toBox.OfPoint(new XYZ(ceilingPoints[i * 3], ceilingPoints[i * 3 + 1], ceilingPoints[i * 3 + 2]));
                            if (inBox.X < min.X || inBox.Y < min.Y || inBox.Z < min.Z || inBox.X > max.X || inBox.Y > max.Y || inBox.Z > max.Z) continue;
                            insidePoints.Add(ceilingPoints[i * 3]); insidePoints.Add(ceilingPoints[i * 3 + 1]); insidePoints.Add(ceilingPoints[i * 3 + 2]);
                            insideColours.Add(ceilingColours[i]);
                        }
                        ceilingPoints = insidePoints;
                        ceilingColours = insideColours;
                    }
                    if (request.KeepPoints) KeepPointsForTuning(ceilingPoints, ceilingColours, levels, "filter-ceiling");
                    // Finds the devices in the closer points, using the ceilings and the first
                    // read's points and kinds. A kind of 0 means a point is not a device.
                    byte[] deviceKinds = ObjectFinder.FindCeilingDevices(ceilingPoints, ceilingColours, ceilings, points, kinds, out int[] deviceCounts, out string deviceReport);
                    // The counts of ceiling device kinds are replaced by those from the closer
                    // read; other kinds keep their first-read counts.
                    foreach (ObjectKind kind in ObjectFinder.Kinds.Where(ObjectFinder.IsCeilingDevice))
                        kindCounts[(int)kind] = deviceCounts[(int)kind];
                    // The first read's kinds are copied again after the call, so allKinds holds
                    // the array's contents as they are after FindCeilingDevices.
                    for (int i = 0; i < found; i++) allKinds[i] = kinds[i];
                    // Device points are appended to points, colours and allKinds together, so all
                    // three stay aligned by index.
                    for (int i = 0; i < deviceKinds.Length; i++)
                    {
                        if (deviceKinds[i] == 0) continue;
                        points.Add(ceilingPoints[i * 3]); points.Add(ceilingPoints[i * 3 + 1]); points.Add(ceilingPoints[i * 3 + 2]);
                        colours.Add(ceilingColours[i]);
                        allKinds.Add(deviceKinds[i]);
                    }
                    findReport += string.Format("; {0} at {1:0.#} mm", deviceReport, deviceSpacing);
                }
            }
            // From here on kinds covers both reads: indices below found come from the first read,
            // the rest from the closer read.
            kinds = allKinds.ToArray();

            bool[] selected = new bool[14];
            // Without ticked kinds only kind 0 is kept, which after noise removal means every
            // remaining point.
            if (byKind) foreach (ObjectKind kind in request.Kinds) selected[(int)kind] = true;
            else selected[0] = true;
            var keep = new List<int>();
            int[] keptCounts = new int[14];
            for (int i = 0; i < kinds.Length; i++)
            {
                // The ceiling devices of the first read are left to the closer read.
                if (i < found && ObjectFinder.IsCeilingDevice((ObjectKind)kinds[i])) continue;
                // Ticked kinds go into the output; everything else is dropped, and keep holds
                // point indices.
                if (!selected[kinds[i]]) continue;
                keep.Add(i);
                keptCounts[kinds[i]]++;
            }
            result.Kept = keep.Count;
            if (byKind)
                steps.AddRange(ObjectFinder.Kinds.Where(kind => selected[(int)kind])
                    .Select(kind => string.Format("{0} {1} ({2:N0} points)", ObjectFinder.Name(kind), kindCounts[(int)kind], keptCounts[(int)kind])));
            else
                steps.Add(string.Format("kept {0:N0} points", keep.Count));
            // Each step is one part of the summary shown to the user and written to the log.
            result.Steps = string.Join("  ·  ", steps);
            Log.Write(string.Format("point cloud filter: {0} points read ({1} ms); {2}; find: {3}", result.Read, readMs, result.Steps, findReport));
            // The log line above is still written when nothing is kept, so the counts can be
            // checked.
            if (keep.Count == 0) { result.Error = "None of the objects ticked was found in " + result.Region + ": " + result.Steps; return result; }

            // Origin of the written offsets, in model coordinates, as in the deviation map.
            XYZ origin = BoxCentre(min, max, transform);
            var mapPoints = new List<float>(keep.Count * 3);
            var mapColours = new List<int>(keep.Count);
            var mapKinds = new List<byte>(keep.Count);
            foreach (int i in keep)
            {
                mapPoints.Add((float)(points[i * 3] - origin.X)); mapPoints.Add((float)(points[i * 3 + 1] - origin.Y)); mapPoints.Add((float)(points[i * 3 + 2] - origin.Z));
                // With colour by kind on, each point takes its kind's colour when the list has an
                // entry for that kind; otherwise it keeps its scanned colour.
                mapColours.Add(request.ColourByKind && byKind && kinds[i] < request.KindColours.Count ? request.KindColours[kinds[i]] : colours[i]);
                mapKinds.Add(kinds[i]);
            }
            string cloudName = "LorreNia - " + AuthorName(request.Author) + " - Filtered " + TimeStamp();
            string path = Path.Combine(OutputFolder(request.Folder, PointFilterFolder),
                string.Format("filtered-{0}{1:yyyyMMdd-HHmmss}.{2}", TagPrefix(request.UserTag), DateTime.Now, EngineIdentifier));
            // Kinds are stored for each point; deviations and element indices are not written for
            // a filtered cloud.
            DeviationFile.Write(path, origin.X, origin.Y, origin.Z, mapPoints, mapColours, null, mapKinds, null);
            result.FilePath = path;
            // The filtered cloud is placed and, if asked, the source clouds are hidden, in the
            // same way as the deviation map.
            result.Error = PlaceCloud(doc, view, path, origin, cloudName, request.Replace, request.HideOriginals ? clouds : null, out result.CloudId, out result.HiddenClouds);
            if (result.Error != null) return result;
            result.CloudName = cloudName;
            result.Milliseconds = watch.ElapsedMilliseconds;
            Log.Write(string.Format("point cloud filter: {0}, {1} cloud(s): {2}; {3} ms; \"{4}\" {5}",
                result.Region, clouds.Count, result.Steps, result.Milliseconds, cloudName, path));
            return result;
        }

        /// <summary>Keep a set of points for tuning the filter, with the levels' elevations beside it; only the newest set of each name stays.</summary>
        private static void KeepPointsForTuning(List<double> points, List<int> colours, List<double> levels, string name)
        {
            // Any failure here is only logged, so tuning files can never stop the filter.
            try
            {
                string folder = Path.Combine(BoardSettings.Folder, "logs");
                Directory.CreateDirectory(folder);
                // The name carries a yyyyMMdd-HHmmss stamp, so sorting file names also sorts them
                // by time.
                string path = Path.Combine(folder, string.Format("{0}-{1:yyyyMMdd-HHmmss}.{2}", name, DateTime.Now, EngineIdentifier));
                var singles = new List<float>(points.Count);
                // Coordinates are absolute feet narrowed to float, written with a zero origin.
                foreach (double value in points) singles.Add((float)value);
                DeviationFile.Write(path, 0, 0, 0, singles, colours, null, null, null);
                // The "R" format with the invariant culture writes each elevation so that it
                // parses back to the same double.
                File.WriteAllText(Path.ChangeExtension(path, ".levels"), string.Join(" ", levels.Select(level => level.ToString("R", CultureInfo.InvariantCulture))));
                // Sorting names in descending order puts the newest first. Skip(1) deletes every
                // older set of this name along with its .levels file.
                foreach (string old in Directory.GetFiles(folder, name + "-*." + EngineIdentifier).OrderByDescending(s => s).Skip(1))
                {
                    File.Delete(old);
                    string levelsFile = Path.ChangeExtension(old, ".levels");
                    if (File.Exists(levelsFile)) File.Delete(levelsFile);
                }
                Log.Write("point cloud filter: points kept for tuning: " + path);
            }
            catch (Exception e) { Log.Write("point cloud filter: points not kept for tuning: " + e.Message); }
        }

        /// <summary>The points at the listed indices, as x,y,z triples.</summary>
        private static List<double> PointsAt(List<double> points, List<int> indices)
        {
            // Indices count points, not values: index 2 reads entries 6, 7 and 8.
            var result = new List<double>(indices.Count * 3);
            foreach (int index in indices) { result.Add(points[index * 3]); result.Add(points[index * 3 + 1]); result.Add(points[index * 3 + 2]); }
            return result;
        }

        /// <summary>The middle of a box, taken back to the model's own axes when the box is rotated.</summary>
        private static XYZ BoxCentre(XYZ min, XYZ max, Transform transform)
        {
            // The centre is taken in the box's own frame and then taken into the model's axes,
            // which puts it at the middle of a rotated section box.
            XYZ centre = (min + max) / 2;
            return transform != null ? transform.OfPoint(centre) : centre;
        }

        private static string AuthorName(string author)
        {
            // " - " separates the parts of a map name, so it is taken out of the author to keep
            // the "LorreNia - author - " prefix unambiguous.
            return SafeName(string.IsNullOrWhiteSpace(author) ? Environment.UserName : author.Replace(" - ", " ").Trim());
        }

        private static string TimeStamp()
        {
            // The invariant culture keeps the month abbreviation the same whatever Revit's
            // language is.
            return DateTime.Now.ToString("dd MMM HH'h'mm'm'ss", CultureInfo.InvariantCulture);
        }

        private static string SafeName(string name)
        {
            // Characters outside this set pass through unchanged. The result names both the type
            // and its prefix search in ListLorreNiaCloudTypes.
            return new string(name.Select(c => "\\:{}[]|;<>?`~".IndexOf(c) >= 0 ? '-' : c).ToArray());
        }

        /// <summary>The user's tag as a file name prefix: letters, digits and underscores, then a dash.</summary>
        private static string TagPrefix(string tag)
        {
            // Other characters are removed, so "my tag!" becomes "mytag-" and a tag of only
            // symbols becomes "-".
            return string.IsNullOrWhiteSpace(tag) ? "" : new string(tag.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray()) + "-";
        }

        private static string OutputFolder(string folder, string subFolder)
        {
            // An empty folder setting falls back to a maps folder beside the board's settings; the
            // sub-folder is added either way.
            return Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(BoardSettings.Folder, "maps") : folder, subFolder);
        }

        // --- putting a map in the model ---

        /// <summary>
        /// Register the file as a point cloud type and place an instance of it at the origin its points
        /// were written from, in its own short transaction; an earlier map named to be replaced is taken
        /// out first. The clouds given are then hidden for now in the view. Returns an error text or null,
        /// with the new type's id (for removal later) and the hidden clouds (to be shown again later).
        /// </summary>
        private static string PlaceCloud(Document doc, View view, string path, XYZ origin, string name, string replaceId,
            List<PointCloudInstance> hide, out string cloudId, out List<string> hidden)
        {
            // The outs are set first, so every return leaves cloudId null and hidden empty unless
            // the cloud was placed.
            cloudId = null;
            hidden = new List<string>();
            using (Transaction transaction = new Transaction(doc, "LorreNia: " + name))
            {
                transaction.Start();
                try
                {
                    // The old map is deleted inside the same transaction, so a failure below rolls
                    // back the deletion too.
                    if (!string.IsNullOrEmpty(replaceId)) DeleteCloudTypes(doc, new[] { replaceId });
                    // The file is registered as a type under the engine identifier, which must be
                    // the same one that wrote it.
                    PointCloudType type = PointCloudType.Create(doc, EngineIdentifier, path);
                    // If the rename fails the type keeps the name Revit gave it, and
                    // IsDeviationMap and ListLorreNiaCloudTypes may then not recognise it.
                    try { type.Name = SafeName(name); }
                    catch (Exception e) { Log.Write("point cloud: not renamed: " + e.Message); }
                    // The points were written as offsets from origin, so translating the instance
                    // to origin puts them back where they were read.
                    PointCloudInstance.Create(doc, type.Id, Transform.CreateTranslation(origin));
                    // The id returned is the type's, which is what DeleteCloudTypes expects.
                    cloudId = type.Id.ToString();
                    transaction.Commit();
                }
                catch (Exception e) { transaction.RollBack(); Log.Write("point cloud: " + e); return "The point cloud could not be added to the model: " + e.Message; }
            }
            // Hiding happens after the commit. Clouds that are no longer valid or are already
            // hidden are skipped, and the hidden list is filled only when the hide works.
            if (hide != null && hide.Count > 0)
            {
                var ids = hide.Where(cloud => cloud.IsValidObject && !cloud.IsHidden(view)).Select(cloud => cloud.Id).ToList();
                if (ids.Count > 0 && HideTemporarily(doc, view, ids))
                    hidden = ids.Select(id => id.ToString()).ToList();
            }
            return null;
        }

        /// <summary>Hide the listed clouds in the view for now; false if they could not be hidden.</summary>
        private static bool HideTemporarily(Document doc, View view, List<ElementId> ids)
        {
            // The temporary hide is first tried with no transaction open, which is how PlaceCloud
            // calls it.
            try { view.HideElementsTemporary(ids); return true; }
            catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
            {
                // Asked for a transaction: try once in its own.
                try
                {
                    // A second attempt runs in a transaction of its own, for a context that
                    // requires one.
                    using (Transaction transaction = new Transaction(doc, "LorreNia: hide the scans for now"))
                    { transaction.Start(); view.HideElementsTemporary(ids); transaction.Commit(); }
                    return true;
                }
                catch (Exception e) { Log.Write("point cloud: scans not hidden: " + e.Message); }
            }
            catch (Exception e) { Log.Write("point cloud: scans not hidden: " + e.Message); }
            return false;
        }

        /// <summary>
        /// Take maps back out: their cloud types are deleted (the instances go with them), and the
        /// temporary hide in the active view is ended so the model's own clouds show again.
        /// </summary>
        internal static string RemovePointClouds(UIDocument uiDoc, IList<string> cloudIds)
        {
            // Deletion failure returns an error text. A failure to end the temporary hide is only
            // logged.
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            int removed = 0;
            if (cloudIds != null && cloudIds.Count > 0)
                using (Transaction transaction = new Transaction(doc, "LorreNia: remove point cloud"))
                {
                    transaction.Start();
                    try
                    {
                        // Only ids of point cloud types carrying this engine identifier are
                        // deleted, so other clouds in the model are left alone.
                        removed = DeleteCloudTypes(doc, cloudIds);
                        transaction.Commit();
                    }
                    catch (Exception e) { transaction.RollBack(); Log.Write("point cloud: not removed: " + e); return "The TormeTia check point cloud could not be removed: " + e.Message; }
                }

            bool ended = false;
            try
            {
                // Ends whatever temporary hide or isolate the view has, not only the one set by
                // PlaceCloud.
                if (view != null && view.IsTemporaryHideIsolateActive())
                {
                    // Tried outside a transaction first, and if Revit asks for one, again inside
                    // one.
                    try { view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); }
                    catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
                    {
                        using (Transaction transaction = new Transaction(doc, "LorreNia: show the scans again"))
                        {
                            transaction.Start();
                            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                            transaction.Commit();
                        }
                    }
                    ended = true;
                }
            }
            catch (Exception e) { Log.Write("point cloud: temporary hide not ended: " + e.Message); }

            Log.Write(string.Format(
                "point cloud: {0} LorreNia cloud(s) removed; temporary hide of \"{1}\" {2}",
                removed, view?.Name, ended ? "ended" : "not on"));
            return null;
        }

        /// <summary>Delete the given clouds' types; their instances go with them. Returns how many are gone.</summary>
        private static int DeleteCloudTypes(Document doc, IEnumerable<string> cloudIds)
        {
            // Ids that resolve to anything other than a point cloud type of this engine, such as
            // an instance id, are ignored and not counted.
            var typeIds = cloudIds.Select(id => doc.GetElement(ToElementId(id))).OfType<PointCloudType>()
                .Where(type => string.Equals(type.EngineIdentifier, EngineIdentifier, StringComparison.OrdinalIgnoreCase))
                .Select(type => type.Id).ToList();
            // Deleting the types removes their instances too, so no separate instance deletion is
            // needed.
            if (typeIds.Count > 0) doc.Delete(typeIds);
            return typeIds.Count;
        }

        /// <summary>The names of the LorreNia clouds this document has from the given author.</summary>
        internal static List<string> ListLorreNiaCloudTypes(Document doc, string author)
        {
            // The prefix goes through AuthorName exactly as map names do, so the author's text
            // matches after the same cleaning.
            string prefix = "LorreNia - " + AuthorName(author) + " - ";
            return new FilteredElementCollector(doc).OfClass(typeof(PointCloudType)).Cast<PointCloudType>()
                .Where(type => string.Equals(type.EngineIdentifier, EngineIdentifier, StringComparison.OrdinalIgnoreCase)
                         && (type.Name ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(type => type.Name).ToList();
        }

        /// <summary>Remember a folder the maps are written in, to look for a map's file there later.</summary>
        internal static void RegisterFolder(string folder)
        {
            // Keys compare without case; the value is unused and serves only to make the
            // dictionary act as a set.
            if (!string.IsNullOrEmpty(folder)) knownFolders[folder] = true;
        }

        /// <summary>The map file at this path, or else the first one of its name in a known folder's map folders.</summary>
        internal static string ResolveFile(string path)
        {
            // An existing path is returned as it is; otherwise the file name is looked for in each
            // known folder's two map sub-folders.
            if (File.Exists(path)) return path;
            string fileName = Path.GetFileName(path);
            // Known folders are taken in the dictionary's enumeration order, which is not defined.
            // Null comes back when no copy exists.
            return knownFolders.Keys.SelectMany(folder => new[] { PointDeviationFolder, PointFilterFolder }.Select(sub => Path.Combine(folder, sub, fileName)))
                .FirstOrDefault(File.Exists);
        }

        // --- the elements compared against ---

        private static ElementId ToElementId(string id) => new ElementId((int)long.Parse(id));

        /// <summary>
        /// An element whose shape can take part: a model element of a built-in category that is not
        /// ignored, not a type or a point cloud itself, with a bounding box.
        /// </summary>
        private static bool IsModelGeometry(Element element)
        {
            // Point clouds are excluded so that a scan is never compared against itself or another
            // cloud.
            if (element == null || element is PointCloudInstance || element is ElementType) return false;
            Category category = element.Category;
            if (category == null || category.CategoryType != CategoryType.Model) return false;
            long categoryId = ClashDetector.GetCategoryId(category);
            // Built-in categories have negative ids, so the test categoryId < 0 keeps only those.
            // An element also needs a bounding box to take part.
            return categoryId < 0 && !ClashDetector.IgnoredCategoryIds.Contains(categoryId) && element.get_BoundingBox(null) != null;
        }

        /// <summary>The part of the model to measure: the section box, else the elements' box grown by the range.</summary>
        private static (XYZ min, XYZ max, Transform transform) MeasuredPart(
            BoundingBoxXYZ sectionBox, List<Element> elements, double range)
        {
            // The section box is returned unchanged, in its own frame, and no margin is added.
            if (sectionBox != null) return (sectionBox.Min, sectionBox.Max, sectionBox.Transform);
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Element element in elements)
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box == null) continue;
                minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y); minZ = Math.Min(minZ, box.Min.Z);
                maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y); maxZ = Math.Max(maxZ, box.Max.Z);
            }
            // Every element reaching here passed IsModelGeometry and so has a box. The union is
            // grown by the range on every side, in model axes.
            return (new XYZ(minX - range, minY - range, minZ - range), new XYZ(maxX + range, maxY + range, maxZ + range), null);
        }

        /// <summary>Whether a box, grown by a margin, overlaps the part measured: in the part's frame, when it has one.</summary>
        private static bool BoxesOverlap(BoundingBoxXYZ box, XYZ min, XYZ max, Transform transform, double margin)
        {
            // An element without a box is treated as outside the part and is dropped.
            if (box == null) return false;
            if (transform != null)
            {
                // The box's eight corners are taken into the part's frame and boxed again, which
                // can give a larger box than the element's own.
                Transform toPart = transform.Inverse;
                var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
                                new XYZ(box.Min.X, box.Min.Y, box.Max.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                                new XYZ(box.Min.X, box.Max.Y, box.Max.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z) }
                    .Select(toPart.OfPoint).ToList();
                var partBox = new BoundingBoxXYZ();
                partBox.Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
                partBox.Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
                box = partBox;
            }
            // Per-axis interval overlap, each side widened by the margin; touching boxes count as
            // overlapping.
            return box.Min.X - margin <= max.X && box.Max.X + margin >= min.X
                && box.Min.Y - margin <= max.Y && box.Max.Y + margin >= min.Y
                && box.Min.Z - margin <= max.Z && box.Max.Z + margin >= min.Z;
        }

        /// <summary>
        /// One cloud's points between two corners, read in slices along the box's longest side, so that
        /// no read asks for more than 900,000 points at once.
        /// </summary>
        internal static void ReadPointsInSlices(
            PointCloudInstance cloud, XYZ min, XYZ max, Transform frame, double spacing, int maxPoints, List<double> points, List<int> colours)
        {
            bool abgr = false;
            // If the colour encoding cannot be read, the colours are taken as not ABGR.
            try { abgr = cloud.Document.GetElement(cloud.GetTypeId()) is PointCloudType type && type.ColorEncoding == PointCloudColorEncoding.ABGR; }
            catch { }

            // Each slice asks for at most 900,000 points. For example, maxPoints 2,000,000 gives 3
            // slices of 666,667, and 10,000 gives one slice.
            int slices = Math.Max(1, (int)Math.Ceiling(maxPoints / 900_000.0));
            int perSlice = Math.Max(1, Math.Min(900_000, (int)Math.Ceiling((double)maxPoints / slices)));
            XYZ size = max - min;
            // The longest side of the box is sliced, with ties going to X and then Y.
            int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
            double start = axis == 1 ? min.Y : axis == 0 ? min.X : min.Z, step = (axis == 1 ? size.Y : axis == 0 ? size.X : size.Z) / slices;
            int before = points.Count;
            int full = 0;
            for (int slice = 0; slice < slices; slice++)
            {
                double from = start + step * slice;
                // The last slice ends exactly at max, so rounding in step cannot leave a strip
                // unread.
                double to = slice != slices - 1 ? start + step * (slice + 1) : (axis == 1 ? max.Y : axis == 0 ? max.X : max.Z);
                XYZ low = axis == 1 ? new XYZ(min.X, from, min.Z) : axis == 0 ? new XYZ(from, min.Y, min.Z) : new XYZ(min.X, min.Y, from);
                XYZ high = axis == 1 ? new XYZ(max.X, to, max.Z) : axis == 0 ? new XYZ(to, max.Y, max.Z) : new XYZ(max.X, max.Y, to);
                // Counts the slices that reached their share, and so were likely cut short, for
                // the hint in the log.
                if (ReadSlice(cloud, low, high, frame, spacing, perSlice, points, colours, abgr)) full++;
            }
            Log.Write($"deviation map: cloud {cloud.Id}: {(points.Count - before) / 3} points in {slices} slice(s) of up to {perSlice} points" + (full > 0 ? $"; {full} slice(s) reached their share: a larger spacing or a smaller section box reads the scan more evenly" : ""));
        }

        /// <summary>Read one slice of a cloud's points; true when the reader ran to the number asked.</summary>
        private static bool ReadSlice(
            PointCloudInstance cloud, XYZ min, XYZ max, Transform frame, double spacing, int maxPoints, List<double> points, List<int> colours, bool abgr)
        {
            bool full = false;
            // Cloud points come in the cloud's own coordinates; this transform takes them into the
            // model.
            Transform cloudTransform = cloud.GetTransform();
            // With no frame the box is in model axes.
            Transform boxFrame = frame ?? Transform.Identity;
            Transform toBox = boxFrame.Inverse;
            // The filter in the part's own frame first; when that finds nothing, in the cloud's frame.
            foreach (Transform filterFrame in new[] { boxFrame, cloudTransform.Inverse.Multiply(boxFrame) })
            {
                // Six planes with normals pointing into the box, one at min and one at max per
                // axis, give a filter that keeps the box's inside.
                var planes = new List<Plane>();
                foreach (XYZ direction in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                {
                    planes.Add(Plane.CreateByNormalAndOrigin(filterFrame.OfVector(direction).Normalize(), filterFrame.OfPoint(min)));
                    planes.Add(Plane.CreateByNormalAndOrigin(filterFrame.OfVector(direction.Negate()).Normalize(), filterFrame.OfPoint(max)));
                }
                int before = points.Count;
                // A size Revit refuses throws: the size is asked down until it reads.
                PointCollection read = null;
                // When Revit refuses a size above 1,000 the size is halved, 900,000 then 450,000
                // and so on. At 1,000 or below the exception is not caught and propagates.
                for (int size = maxPoints; read == null; size /= 2)
                {
                    // maxPoints takes the size that worked, so full below compares with what was
                    // really asked.
                    try { read = cloud.GetPoints(PointCloudFilterFactory.CreateMultiPlaneFilter(planes), spacing, size); maxPoints = size; }
                    catch (Autodesk.Revit.Exceptions.ArgumentException e) when (size > 1_000)
                    {
                        Log.Write(string.Format("point cloud: Revit refused {0} points at once ({1}), asking {2}", size, e.Message.Split('\n')[0], size / 2));
                    }
                }
                using (read)
                {
                    // A read that returns as many points as asked probably stopped at its limit
                    // rather than running out of points.
                    full = read.Count >= maxPoints;
                    foreach (CloudPoint cloudPoint in read)
                    {
                        // The point into the model's feet, and the box test in the part's frame.
                        XYZ world = cloudTransform.OfPoint(new XYZ(cloudPoint.X, cloudPoint.Y, cloudPoint.Z));
                        // The filter is only a first pass. Each point is tested again exactly in
                        // the box's frame before it is kept.
                        XYZ inBox = toBox.OfPoint(world);
                        if (inBox.X < min.X || inBox.Y < min.Y || inBox.Z < min.Z || inBox.X > max.X || inBox.Y > max.Y || inBox.Z > max.Z) continue;
                        points.Add(world.X); points.Add(world.Y); points.Add(world.Z);
                        // ABGR colours keep their low 24 bits. Otherwise the low byte and the
                        // third byte swap places, giving the same 0xRRGGBB order.
                        if (colours != null) colours.Add(abgr ? cloudPoint.Color & 0xFFFFFF : (cloudPoint.Color & 0xFF) << 16 | cloudPoint.Color & 0xFF00 | (cloudPoint.Color >> 16) & 0xFF);
                    }
                }
                // The second frame is tried only when the first found nothing and the cloud has a
                // non-identity transform, since otherwise both frames are the same.
                if (points.Count > before || cloudTransform.IsIdentity) break;
                if (ReferenceEquals(filterFrame, boxFrame)) Log.Write($"deviation map: cloud {cloud.Id}: nothing with the model frame filter, the cloud's frame tried");
            }
            // Reports whether the last read reached its limit.
            return full;
        }

        /// <summary>
        /// Static and shared by every call, filled by RegisterFolder and read by ResolveFile. The
        /// concurrent dictionary allows it to be touched from more than one thread.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, bool> knownFolders = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
