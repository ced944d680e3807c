/*
 * Scans flat ceilings in the model, or only those in the active view, and measures gaps and
 * overlaps between each ceiling's sketch outline and nearby walls and, optionally, columns.
 * FindCeilingGaps turns each ceiling sketch into plan polygons with LoopPoints, collects walls and
 * columns whose bounding boxes reach the ceiling's mid-height, and has BuildObstacle slice each
 * one at that height into plan outlines, using Solids to walk nested geometry. Obstacles are
 * cached by element and height, so they are shared across ceilings. GapFinder.Find turns each
 * ceiling and its obstacles into findings, which are filtered by length and tagged with level and
 * location. A stop flag checked before each ceiling ends the run early and returns an error result
 * without findings.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitBoard.Checks;
using RevitBoard.Ui;

namespace Cancellation
{
    internal static class GapChecks
    {
        internal static GapCheckResult FindCeilingGaps(UIDocument uiDocument, GapCheckOptions options)
        {
            Document document = uiDocument.Document;
            GapCheckResult result = new GapCheckResult
            {
                ModelName = document.Title
            };
            // Revit lengths are in feet and one foot is 304.8 mm, so a 50 mm search distance
            // becomes about 0.164 ft.
            double mmToFeet = 1.0 / 304.8;
            double search = options.SearchMm * mmToFeet;
            double minGap = options.MinGapMm * mmToFeet;
            // The sampling step is never finer than 10 mm: a StepMm of 2 becomes 10 mm, which is
            // about 0.0328 ft.
            double step = Math.Max(10.0, options.StepMm) * mmToFeet;
            // The view restriction is used only when a non-template active view exists, and it
            // limits only which ceilings are checked, since the obstacle collectors below always
            // search the whole document.
            var collector = options.ActiveViewOnly && uiDocument.ActiveView != null && !uiDocument.ActiveView.IsTemplate
                ? new FilteredElementCollector(document, uiDocument.ActiveView.Id)
                : new FilteredElementCollector(document);
            var ceilings = collector
                .OfCategory(BuiltInCategory.OST_Ceilings)
                .WhereElementIsNotElementType()
                .OfType<Ceiling>()
                .ToList();
            // Keyed by UniqueId plus the height rounded to whole millimetres, so ceilings at the
            // same height reuse one cut. Null results are stored as well, so an element with no
            // section at that height is not cut again.
            var obstacleCache = new System.Collections.Generic.Dictionary<string, Obstacle>();
            // These sets count distinct elements that produced an obstacle over the whole run, not
            // per ceiling.
            var wallIds = new System.Collections.Generic.HashSet<ElementId>();
            var columnIds = new System.Collections.Generic.HashSet<ElementId>();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            foreach (Ceiling ceiling in ceilings)
            {
                // Checked once per ceiling. The fresh result carries only ModelName and Error, so
                // findings gathered so far are dropped.
                if (StopGuard.Requested)
                {
                    Log.Write(string.Format("gap check: STOPPED by the user after {0} of {1} ceiling(s), {2} ms", result.Ceilings, ceilings.Count, stopwatch.ElapsedMilliseconds));
                    return new GapCheckResult
                    {
                        ModelName = document.Title,
                        Error = "Stopped: nothing was changed (the last results are kept)."
                    };
                }
                string label = string.Format("ceiling {0} '{1}'", ceiling.Id, ceiling.Name);
                BoundingBoxXYZ box = ceiling.get_BoundingBox(null);
                Sketch sketch = document.GetElement(ceiling.SketchId) as Sketch;
                if (box == null || sketch == null)
                {
                    result.Skipped.Add(label + ": no sketch");
                    continue;
                }
                // Anything over 1 ft (304.8 mm) tall is treated as sloped. A flat ceiling thicker
                // than that is therefore skipped as well.
                if (box.Max.Z - box.Min.Z > 1.0)
                {
                    result.Skipped.Add(label + ": sloped (not checked yet)");
                    continue;
                }
                // The mid-height serves as the cut plane for obstacles and as part of the cache
                // key.
                double z = (box.Min.Z + box.Max.Z) / 2.0;
                CeilingShape shape = new CeilingShape
                {
                    Id = ceiling.Id.ToString(),
                    UniqueId = ceiling.UniqueId,
                    Name = ceiling.Name,
                    Type = document.GetElement(ceiling.GetTypeId())?.Name,
                    Z = z,
                    Thickness = box.Max.Z - box.Min.Z,
                    Level = ((document.GetElement(ceiling.LevelId) as Level)?.Name)
                };
                // Each profile loop becomes a plan polygon. Loops with fewer than three points
                // cannot enclose an area and are dropped.
                foreach (object loop in sketch.Profile)
                {
                    var points = LoopPoints((CurveArray)loop);
                    if (points.Count >= 3)
                    {
                        shape.Loops.Add(points);
                    }
                }
                if (shape.Loops.Count == 0)
                {
                    result.Skipped.Add(label + ": empty sketch");
                    continue;
                }
                // Only ceilings that get past every skip check are counted.
                result.Ceilings = result.Ceilings + 1;
                // The box is widened by the search distance in plan and by 0.01 ft (about 3 mm)
                // above and below the mid-height. Only elements whose bounding box spans the
                // ceiling height become candidates.
                BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(new Outline(new XYZ(box.Min.X - search, box.Min.Y - search, z - 0.01), new XYZ(box.Max.X + search, box.Max.Y + search, z + 0.01)));
                var candidates = new FilteredElementCollector(document).OfClass(typeof(Wall)).WherePasses(filter).ToElements().ToList();
                if (options.Columns)
                {
                    // Both architectural and structural column categories count as columns.
                    ElementMulticategoryFilter columnFilter = new ElementMulticategoryFilter(new System.Collections.Generic.List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Columns,
                        BuiltInCategory.OST_StructuralColumns
                    });
                    candidates.AddRange(new FilteredElementCollector(document).WherePasses(columnFilter).WhereElementIsNotElementType().WherePasses(filter).ToElements());
                }
                var obstacles = new System.Collections.Generic.List<Obstacle>();
                foreach (Element element in candidates)
                {
                    string key = element.UniqueId + "@" + Math.Round(z * 304.8);
                    if (!obstacleCache.TryGetValue(key, out Obstacle obstacle))
                    {
                        obstacle = BuildObstacle(document, element, z);
                        obstacleCache[key] = obstacle;
                    }
                    if (obstacle != null)
                    {
                        obstacles.Add(obstacle);
                        // BuildObstacle labels every non-wall element "Column", so every non-wall
                        // obstacle lands in the column set.
                        if (obstacle.Kind == "Wall")
                        {
                            wallIds.Add(element.Id);
                        }
                        else
                        {
                            columnIds.Add(element.Id);
                        }
                    }
                }
                var findings = GapFinder.Find(shape, obstacles, minGap, search, step, options.Overlaps);
                foreach (GapFinding finding in findings)
                {
                    // Findings under the minimum length are not reported, but they are logged with
                    // the maximum gap and length converted back to millimetres.
                    if (options.TooShort(finding))
                    {
                        Log.Write(string.Format("gap check: ignored (under {0} mm long) {1} ceiling {2} / {3} {4}: ", options.MinLengthMm, finding.Kind, finding.Ceiling.Id, finding.Obstacle.Kind, finding.Obstacle.Id) + string.Format("{0:0.0} mm along {1:0.0} mm at {2}", finding.MaxGap * 304.8, finding.Length * 304.8, finding.Middle));
                        continue;
                    }
                    finding.Level = shape.Level;
                    // The location is described at the finding's plan midpoint, lifted to the
                    // ceiling's mid-height.
                    finding.Location = RevitViewpointHost.DescribeLocation(document, new XYZ(finding.Middle.X, finding.Middle.Y, z));
                    result.Findings.Add(finding);
                }
            }
            result.Walls = wallIds.Count;
            result.Columns = columnIds.Count;
            Log.Write(string.Format("gap check: {0} ceiling(s), {1} wall(s), {2} column(s) -> {3} gap(s), ", result.Ceilings, result.Walls, result.Columns, result.Findings.Count(f => f.Kind == FindingKind.Gap)) + string.Format("{0} overlap(s); skipped {1}; {2} ms ", result.Findings.Count(f => f.Kind == FindingKind.Overlap), result.Skipped.Count, stopwatch.ElapsedMilliseconds) + string.Format("(min {0} mm, min length {1} mm, search {2} mm, overlaps {3}, columns {4}, view only {5})", options.MinGapMm, options.MinLengthMm, options.SearchMm, options.Overlaps, options.Columns, options.ActiveViewOnly));
            foreach (string skipped in result.Skipped)
            {
                Log.Write("gap check: skipped " + skipped);
            }
            foreach (GapFinding finding in result.Findings)
            {
                Log.Write(string.Format("gap check: {0} ceiling {1} / {2} {3} ", finding.Kind, finding.Ceiling.Id, finding.Obstacle.Kind, finding.Obstacle.Id) + string.Format("'{0}': {1:0.0}-{2:0.0} mm (mean {3:0.0}; ends {4:0.0} / {5:0.0}) along {6:0} mm at {7}", finding.Obstacle.Type, finding.MinGap * 304.8, finding.MaxGap * 304.8, finding.MeanGap * 304.8, finding.StartGap * 304.8, finding.EndGap * 304.8, finding.Length * 304.8, finding.Middle));
            }
            return result;
        }

        /// <summary>
        /// Sketch curves may come in any order and direction, so this chains them greedily by
        /// nearest endpoint into one ordered point list. Each curve is tessellated and its last
        /// point dropped, because that point repeats the start of the next curve. The final curve's
        /// last point would repeat the first curve's start, so the loop is left implicitly closed.
        /// </summary>
        private static System.Collections.Generic.List<P2> LoopPoints(CurveArray curves)
        {
            var bound = curves.Cast<Curve>().Where(x => x.IsBound).ToList();
            var points = new System.Collections.Generic.List<P2>();
            // With no bound curves, the loop is made of full closed curves such as circles. Each
            // one is bounded over 0 to 2π, and its repeated end point is dropped.
            if (bound.Count == 0)
            {
                foreach (object item in curves)
                {
                    Curve circle = ((Curve)item).Clone();
                    circle.MakeBound(0.0, 6.283185307179586);
                    points.AddRange(circle.Tessellate().Take(circle.Tessellate().Count - 1).Select(x => new P2(x.X, x.Y)));
                }
                return points;
            }
            var remaining = new System.Collections.Generic.List<Curve>(bound);
            // The first curve keeps its own direction and sets the end point that the chaining
            // starts from.
            Curve first = remaining[0];
            remaining.RemoveAt(0);
            var firstPoints = first.Tessellate();
            points.AddRange(firstPoints.Take(firstPoints.Count - 1).Select(x => new P2(x.X, x.Y)));
            XYZ end = firstPoints[firstPoints.Count - 1];
            while (remaining.Count > 0)
            {
                int nearest = 0;
                bool reversed = false;
                double best = double.MaxValue;
                // Distances are compared in plan. Because the comparisons are strict, ties keep
                // the earlier curve and prefer its start point. For example, if one curve's start
                // is 0.002 ft away and its end is 0.5 ft away, it is taken unreversed.
                for (int i = 0; i < remaining.Count; i++)
                {
                    double toStart = Flatten(remaining[i].GetEndPoint(0)).DistanceTo(Flatten(end));
                    double toEnd = Flatten(remaining[i].GetEndPoint(1)).DistanceTo(Flatten(end));
                    if (toStart < best)
                    {
                        best = toStart;
                        nearest = i;
                        reversed = false;
                    }
                    if (toEnd < best)
                    {
                        best = toEnd;
                        nearest = i;
                        reversed = true;
                    }
                }
                Curve next = remaining[nearest];
                remaining.RemoveAt(nearest);
                var nextPoints = next.Tessellate().ToList();
                // When the curve's end point is nearest, its points are reversed so the curve runs
                // away from the current end.
                if (reversed)
                {
                    nextPoints.Reverse();
                }
                points.AddRange(nextPoints.Take(nextPoints.Count - 1).Select(x => new P2(x.X, x.Y)));
                // The new end is this curve's far endpoint, which is the point the next search
                // measures from.
                end = nextPoints[nextPoints.Count - 1];
            }
            return points;
        }

        /// <summary>
        /// Zeroing Z makes endpoint matching ignore any height differences between sketch curves.
        /// </summary>
        private static XYZ Flatten(XYZ point)
        {
            return new XYZ(point.X, point.Y, 0.0);
        }

        /// <summary>
        /// Returns null when the element has no geometry or no horizontal section at height z. The
        /// caller caches that null and then ignores the element.
        /// </summary>
        private static Obstacle BuildObstacle(Document document, Element element, double z)
        {
            Obstacle obstacle = new Obstacle
            {
                Kind = ((element is Wall) ? "Wall" : "Column"),
                Id = element.Id.ToString(),
                UniqueId = element.UniqueId,
                Name = element.Name,
                Category = element.Category?.Name
            };
            // Family instances take family and type names from their symbol. Other elements, such
            // as walls, take them from their type element.
            if (element is FamilyInstance familyInstance && familyInstance.Symbol != null)
            {
                obstacle.Family = familyInstance.Symbol.FamilyName;
                obstacle.Type = familyInstance.Symbol.Name;
            }
            else if (document.GetElement(element.GetTypeId()) is ElementType elementType)
            {
                obstacle.Family = elementType.FamilyName;
                obstacle.Type = elementType.Name;
            }
            // Revit keeps the part of the solid on the side the normal points to. With a downward
            // normal, the part below z is kept, and its cut face at z faces up.
            Plane half = Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, new XYZ(0.0, 0.0, z));
            GeometryElement geometry = element.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            });
            if (geometry == null)
            {
                return null;
            }
            // Each solid is cut on its own, so a failed Boolean operation only loses that solid,
            // and the other solids still contribute outlines.
            foreach (Solid solid in Solids(geometry))
            {
                try
                {
                    Solid cut = BooleanOperationsUtils.CutWithHalfSpace(solid, half);
                    // A missing or near-zero cut means the solid lies entirely above z.
                    if (cut == null || cut.Volume < 1E-09)
                    {
                        continue;
                    }
                    foreach (object faceObject in cut.Faces)
                    {
                        // Only the upward-facing planar face lying at z, within 0.0001 ft, is the
                        // section. Other upward faces below the cut are rejected by the height
                        // test.
                        if ((Face)faceObject is PlanarFace planarFace && !(planarFace.FaceNormal.Z < 0.999) && !(Math.Abs(planarFace.Origin.Z - z) > 0.0001))
                        {
                            // Every edge loop becomes its own outline, so an inner loop of the
                            // section is added as a separate outline.
                            foreach (CurveLoop edges in planarFace.GetEdgesAsCurveLoops())
                            {
                                var outline = new System.Collections.Generic.List<P2>();
                                foreach (Curve edge in edges)
                                {
                                    var tessellated = edge.Tessellate();
                                    outline.AddRange(tessellated.Take(tessellated.Count - 1).Select(x => new P2(x.X, x.Y)));
                                }
                                if (outline.Count >= 3)
                                {
                                    obstacle.Outlines.Add(outline);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"gap check: element {element.Id} not cut: {ex.Message}");
                }
            }
            if (obstacle.Outlines.Count <= 0)
            {
                return null;
            }
            return obstacle;
        }

        /// <summary>
        /// Recursively yields solids with more than negligible volume. It descends into geometry
        /// instances through their instance geometry, and skips any other geometry object.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            using (var enumerator = geometry.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    GeometryObject current = enumerator.Current;
                    if (current is Solid solid && solid.Volume > 1E-09)
                    {
                        yield return solid;
                        continue;
                    }
                    if (current is GeometryInstance geometryInstance)
                    {
                        foreach (Solid nested in Solids(geometryInstance.GetInstanceGeometry()))
                        {
                            yield return nested;
                        }
                    }
                }
            }
        }
    }
}
