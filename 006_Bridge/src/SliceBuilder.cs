/*
 * Cuts the model elements inside a box with horizontal planes of a view frame and turns each cut
 * into a 2D segment, in millimetres, on a SlicePicture. BuildSlice finds candidate elements with a
 * world-space bounding box. It then walks each element's geometry through CollectGeometry, which
 * triangulates solids and follows instances down to meshes. AddMeshes maps every triangle into the
 * frame and intersects it with the planes. One SliceContext carries the frame transform, the layer
 * bounds, and the current element's id, colour and segment counts through that recursion, so its
 * per-element fields are reset before each element is walked.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Bridge;

internal static class SliceBuilder
{
    // Elements read per call; big models would otherwise stall for seconds.
    private const int MaxElements = 4000;

    // Cuts every model element inside the box (given in the view frame `frame`) with the plane z = 0 of
    // that frame and adds the cut segments to `picture`. When `backNames` is given, the cuts at the box's
    // bottom and top planes and the outline edges (open or silhouette edges) inside that layer are added
    // as back segments too. Elements with a cut are named in `cutNames`, those only seen behind it in
    // `backNames`, keyed by element id as "category: type". The legend gets one colour per category.
    public static void BuildSlice(Document doc, Transform frame, XYZ min, XYZ max, QuateRix.Core.SlicePicture picture, System.Collections.Generic.Dictionary<long, string> cutNames, System.Collections.Generic.Dictionary<long, string> backNames)
    {
        // przerzut ramki do świata Revita
        System.Collections.Generic.List<XYZ> corners = new System.Collections.Generic.List<XYZ>();
        // The box is given in frame coordinates, but the collector filters in model coordinates.
        // All eight corners are therefore mapped out with frame.OfPoint, and an axis-aligned box
        // is taken around them. For a frame turned 45° about Z, a 10 × 10 plan box becomes about
        // 14.1 × 14.1, so the filter is looser than the box itself.
        foreach (double cornerX in new double[] { min.X, max.X })
        {
            foreach (double cornerY in new double[] { min.Y, max.Y })
            {
                foreach (double cornerZ in new double[] { min.Z, max.Z })
                {
                    corners.Add(frame.OfPoint(new XYZ(cornerX, cornerY, cornerZ)));
                }
            }
        }
        XYZ low = new XYZ(corners.Min((XYZ q) => q.X), corners.Min((XYZ q) => q.Y), corners.Min((XYZ q) => q.Z));
        XYZ high = new XYZ(corners.Max((XYZ q) => q.X), corners.Max((XYZ q) => q.Y), corners.Max((XYZ q) => q.Z));
        Options options = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };
        System.Collections.Generic.Dictionary<string, int> legend = new System.Collections.Generic.Dictionary<string, int>();
        // frame.Inverse maps model points into the frame, where the cut plane is z = 0 and the
        // back layer runs from min.Z to max.Z. Back work is switched on only when backNames is
        // supplied.
        SliceContext context = new SliceContext { Transform = frame.Inverse, MinZ = min.Z, MaxZ = max.Z, CollectHidden = backNames != null, Picture = picture };
        int elementCount = 0;
        foreach (Element current in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(new Outline(low, high))))
        {
            // Point clouds, elements with no category, non-model categories and view-specific
            // elements are skipped before the count, so they do not use up the MaxElements budget.
            if (current is PointCloudInstance || current.Category == null || current.Category.CategoryType != CategoryType.Model || current.ViewSpecific)
            {
                continue;
            }
            // With the pre-increment, at most MaxElements elements are processed; the first one
            // past the limit breaks out with nothing added for it.
            if (++elementCount > MaxElements)
            {
                break;
            }
            // Colour and id go on the shared context so every segment the recursion adds carries
            // them. The counts are zeroed so the checks below see only this element's segments.
            context.Color = CategoryColor(Units.CategoryOf(current.Category));
            context.ElementId = Units.ElementIdValue(current.Id);
            context.FrontCount = context.BackCount = 0;
            GeometryElement geometryElement;
            // If geometry fails to build for one element, only that element is skipped; the rest
            // of the slice continues.
            try
            {
                geometryElement = current.get_Geometry(options);
            }
            catch
            {
                continue;
            }
            if (geometryElement == null)
            {
                continue;
            }
            CollectGeometry(geometryElement, Transform.Identity, context);
            // Elements that produced no segment get neither a name nor a legend entry.
            if (context.FrontCount + context.BackCount == 0)
            {
                continue;
            }
            // nazwę kategorii podbija nazwa rodzaju (nie pojedyncza sztuka)
            Element element = doc.GetElement(current.GetTypeId());
            string key = current.Category.Name + ((element != null) ? (": " + element.Name) : "");
            // An element with any cut segment is listed only in cutNames, even if it also has back
            // segments. The else branch runs only when BackCount is above zero, which needs
            // CollectHidden and therefore a non-null backNames.
            if (context.FrontCount > 0)
            {
                cutNames[context.ElementId] = key;
            }
            else
            {
                backNames[context.ElementId] = key;
            }
            legend[current.Category.Name] = context.Color;
        }
        // Entries are added sorted by category name, so the legend order does not depend on the
        // order the collector returns elements.
        foreach (System.Collections.Generic.KeyValuePair<string, int> keyValuePair in System.Linq.Enumerable.OrderBy(legend, (System.Collections.Generic.KeyValuePair<string, int> kv) => kv.Key))
        {
            picture.Legend.Add(new System.ValueTuple<string, int>(keyValuePair.Key, keyValuePair.Value));
        }
    }

    /// <summary>
    /// Walks one geometry tree. Solids are triangulated face by face and meshes are used as they
    /// are. Instances recurse into their symbol geometry with their transform composed onto the
    /// parent's, so `transform` maps the current level into model coordinates. Curves, points and
    /// any other geometry are ignored.
    /// </summary>
    private static void CollectGeometry(GeometryElement geometry, Transform transform, SliceContext context)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            Solid solid;
            if ((solid = geometryObject as Solid) != null)
            {
                if (solid.Faces.Size <= 0)
                {
                    continue;
                }
                // All faces of one solid go to AddMeshes in a single call. An edge shared by two
                // faces therefore meets both of its triangles in one edge table and is not
                // mistaken for an open edge.
                System.Collections.Generic.List<Mesh> faceMeshes = new System.Collections.Generic.List<Mesh>();
                foreach (Face face in solid.Faces)
                {
                    // A face that fails to triangulate is left out, and the solid's other faces
                    // are still cut.
                    try
                    {
                        Mesh mesh = face.Triangulate();
                        if (mesh != null)
                        {
                            faceMeshes.Add(mesh);
                        }
                    }
                    catch
                    {
                    }
                }
                AddMeshes(faceMeshes, transform, context);
                continue;
            }
            Mesh geometryMesh;
            if ((geometryMesh = (geometryObject as Mesh)) != null)
            {
                AddMeshes(new System.Collections.Generic.List<Mesh> { geometryMesh }, transform, context);
                continue;
            }
            GeometryInstance geometryInstance;
            if ((geometryInstance = (geometryObject as GeometryInstance)) != null)
            {
                CollectGeometry(geometryInstance.GetSymbolGeometry(), transform.Multiply(geometryInstance.Transform), context);
            }
        }
    }

    /// <summary>
    /// Maps the meshes into the frame and adds a cut segment for each triangle crossing z = 0. When
    /// hidden lines are wanted, it also adds back segments where triangles cross the layer's bottom
    /// and top planes, plus the group's open and silhouette edges clipped to the layer. Edge
    /// counting spans the whole list, so a solid's faces must come in together.
    /// </summary>
    private static void AddMeshes(System.Collections.Generic.List<Mesh> meshes, Transform transform, SliceContext context)
    {
        // Composed so that one OfPoint call takes a vertex from its instance level to model
        // coordinates and then into the frame.
        Transform toFrame = context.Transform.Multiply(transform);
        System.Collections.Generic.Dictionary<System.ValueTuple<PointKey, PointKey>, EdgeRecord> edges = context.CollectHidden ? new System.Collections.Generic.Dictionary<System.ValueTuple<PointKey, PointKey>, EdgeRecord>() : null;
        foreach (Mesh mesh in meshes)
        {
            XYZ[] vertices = new XYZ[mesh.Vertices.Count];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = toFrame.OfPoint(mesh.Vertices[i]);
            }
            for (int j = 0; j < mesh.NumTriangles; j++)
            {
                MeshTriangle meshTriangle = mesh.get_Triangle(j);
                XYZ a = vertices[(int)meshTriangle.get_Index(0)];
                XYZ b = vertices[(int)meshTriangle.get_Index(1)];
                XYZ c = vertices[(int)meshTriangle.get_Index(2)];
                // A triangle's three edges change side of a plane an even number of times, so
                // `crossings` ends with 0 or 2 points, and 2 give one segment. Example: vertices
                // at z = 1, −1, 1 cross on edges ab and bc.
                System.Collections.Generic.List<XYZ> crossings = new System.Collections.Generic.List<XYZ>(3);
                AddCrossing(a, b, crossings, 0.0);
                AddCrossing(b, c, crossings, 0.0);
                AddCrossing(c, a, crossings, 0.0);
                if (crossings.Count >= 2)
                {
                    // Uses the frame's X and Y converted to millimetres; the final false marks a
                    // cut segment, while back segments pass true.
                    context.Picture.Segments.Add(new QuateRix.Core.Segment(Units.ToMillimetres(crossings[0].X), Units.ToMillimetres(crossings[0].Y), Units.ToMillimetres(crossings[1].X), Units.ToMillimetres(crossings[1].Y), context.ElementId, context.Color, false));
                    context.FrontCount++;
                }
                if (context.CollectHidden)
                {
                    double[] layerPlanes = new double[] { context.MinZ, context.MaxZ };
                    foreach (double planeZ in layerPlanes)
                    {
                        crossings.Clear();
                        AddCrossing(a, b, crossings, planeZ);
                        AddCrossing(b, c, crossings, planeZ);
                        AddCrossing(c, a, crossings, planeZ);
                        if (crossings.Count >= 2)
                        {
                            context.Picture.Segments.Add(new QuateRix.Core.Segment(Units.ToMillimetres(crossings[0].X), Units.ToMillimetres(crossings[0].Y), Units.ToMillimetres(crossings[1].X), Units.ToMillimetres(crossings[1].Y), context.ElementId, context.Color, true));
                            context.BackCount++;
                        }
                    }
                    // The sign of the unit normal's Z tells which way the triangle faces along the
                    // frame's Z. It is 1 for up, −1 for down, and 0 for triangles seen edge-on,
                    // within 1E-06.
                    double z = (b - a).CrossProduct(c - a).Normalize().Z;
                    int side = (z > 1E-06) ? 1 : ((z < -1E-06) ? -1 : 0);
                    RecordEdge(edges, a, b, side);
                    RecordEdge(edges, b, c, side);
                    RecordEdge(edges, c, a, side);
                }
            }
        }
        if (!context.CollectHidden)
        {
            return;
        }
        foreach (EdgeRecord edge in edges.Values)
        {
            // Only two kinds of edge are drawn: open edges used by one triangle, and silhouette
            // edges whose triangles face different sides. An edge between two triangles facing the
            // same way lies inside a surface and is skipped.
            if (edge.Count != 1 && !edge.Mixed)
            {
                continue;
            }
            XYZ p = edge.Start;
            XYZ q = edge.End;
            if (!ClipToLayer(ref p, ref q, context.MinZ, context.MaxZ))
            {
                continue;
            }
            // An edge running along the frame's Z collapses to a dot in plan; a summed X and Y
            // difference under 1E-06 feet drops it.
            if (Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y) < 1E-06)
            {
                continue;
            }
            context.Picture.Segments.Add(new QuateRix.Core.Segment(Units.ToMillimetres(p.X), Units.ToMillimetres(p.Y), Units.ToMillimetres(q.X), Units.ToMillimetres(q.Y), context.ElementId, context.Color, true));
            context.BackCount++;
        }
    }

    /// <summary>
    /// Keys an edge by its two rounded ends in a fixed order, so a–b and b–a from neighbouring
    /// triangles share one record. Ends that round to the same key are ignored. The record keeps
    /// the first caller's exact ends and side; later calls raise Count and set Mixed when their
    /// side differs.
    /// </summary>
    private static void RecordEdge(System.Collections.Generic.Dictionary<System.ValueTuple<PointKey, PointKey>, EdgeRecord> edges, XYZ start, XYZ end, int side)
    {
        PointKey startKey = new PointKey(start);
        PointKey endKey = new PointKey(end);
        if (startKey.Equals(endKey))
        {
            return;
        }
        System.ValueTuple<PointKey, PointKey> key = startKey.IsBefore(endKey) ? new System.ValueTuple<PointKey, PointKey>(startKey, endKey) : new System.ValueTuple<PointKey, PointKey>(endKey, startKey);
        EdgeRecord record;
        if (!edges.TryGetValue(key, out record))
        {
            edges[key] = new EdgeRecord { Start = start, End = end, Count = 1, Side = side };
            return;
        }
        record.Count++;
        if (side != record.Side)
        {
            record.Mixed = true;
        }
    }

    // Wycina odcinek do warstwy [minZ, maxZ]; false gdy w warstwie go nie ma.
    private static bool ClipToLayer(ref XYZ start, ref XYZ end, double minZ, double maxZ)
    {
        if ((start.Z < minZ && end.Z < minZ) || (start.Z > maxZ && end.Z > maxZ))
        {
            return false;
        }
        XYZ direction = end - start;
        double fromT = 0.0;
        double toT = 1.0;
        // This is a parametric clip: t runs from 0 at start to 1 at end, minT and maxT are where
        // the line meets the two planes, and the overlap of that span with [0, 1] is kept.
        // Example: start z = −1, end z = 3, layer 0…2 gives 0.25 and 0.75, so the middle half
        // remains. A near-horizontal edge that passed the first test is kept whole.
        if (Math.Abs(direction.Z) > 1E-12)
        {
            double minT = (minZ - start.Z) / direction.Z;
            double maxT = (maxZ - start.Z) / direction.Z;
            fromT = Math.Max(fromT, Math.Min(minT, maxT));
            toT = Math.Min(toT, Math.Max(minT, maxT));
            if (fromT > toT)
            {
                return false;
            }
        }
        // The new start goes into a temporary because end is rebuilt from the original start;
        // overwriting start first would shift the end.
        XYZ clippedStart = start + direction * fromT;
        end = start + direction * toT;
        start = clippedStart;
        return true;
    }

    // Point where start-end crosses the `z = planeZ` plane, when they are on opposite sides of it.
    private static void AddCrossing(XYZ start, XYZ end, System.Collections.Generic.List<XYZ> crossings, double planeZ = 0.0)
    {
        // The strict comparison puts a vertex lying exactly on the plane on the lower side. When
        // the two tests differ, start.Z and end.Z differ, so the division below never divides by
        // zero. Example: z = 2 to −2 across plane 0 gives fraction 0.5, the midpoint.
        if (start.Z > planeZ == end.Z > planeZ)
        {
            return;
        }
        double fraction = (start.Z - planeZ) / (start.Z - end.Z);
        crossings.Add(start + (end - start) * fraction);
    }

    // Approximate `0x00RRGGBB` per category, for model_view's per-name legend. Unlisted categories
    // draw dark grey.
    public static int CategoryColor(BuiltInCategory category)
    {
        // Related categories share one value, such as the four pipe categories and the five duct
        // categories.
        switch (category)
        {
            case BuiltInCategory.OST_Walls:
                return 3100608;
            case BuiltInCategory.OST_Floors:
                return 9060288;
            case BuiltInCategory.OST_Ceilings:
                return 11556250;
            case BuiltInCategory.OST_Roofs:
                return 8014378;
            case BuiltInCategory.OST_StructuralColumns:
            case BuiltInCategory.OST_Columns:
                return 13639712;
            case BuiltInCategory.OST_StructuralFraming:
                return 13658624;
            case BuiltInCategory.OST_PipeAccessory:
            case BuiltInCategory.OST_FlexPipeCurves:
            case BuiltInCategory.OST_PipeFitting:
            case BuiltInCategory.OST_PipeCurves:
                // pipes -> green
                return 41024;
            case BuiltInCategory.OST_FlexDuctCurves:
            case BuiltInCategory.OST_DuctAccessory:
            case BuiltInCategory.OST_DuctTerminal:
            case BuiltInCategory.OST_DuctFitting:
            case BuiltInCategory.OST_DuctCurves:
                // ducts -> orange
                return 14710784;
            case BuiltInCategory.OST_CableTray:
            case BuiltInCategory.OST_CableTrayFitting:
                return 37008;
            case BuiltInCategory.OST_Conduit:
            case BuiltInCategory.OST_ConduitFitting:
                return 9072640;
            case BuiltInCategory.OST_MechanicalEquipment:
                return 12583104;
            case BuiltInCategory.OST_Doors:
                return 9067056;
            case BuiltInCategory.OST_Windows:
                return 41168;
            case BuiltInCategory.OST_StairsRailing:
            case BuiltInCategory.OST_Stairs:
                return 6316128;
            case BuiltInCategory.OST_DuctLinings:
            case BuiltInCategory.OST_DuctInsulations:
                return 15073406;
            case BuiltInCategory.OST_PipeInsulations:
                return 38630;
            default:
                return 3158064;
        }
    }

    /// <summary>
    /// Per-call state shared by the recursion. The transform and layer bounds are set once, while
    /// the id, colour and both counts are rewritten for each element. FrontCount counts cut
    /// segments and BackCount counts back segments.
    /// </summary>
    private sealed class SliceContext
    {
        public Transform Transform;
        public double MinZ;
        public double MaxZ;
        public long ElementId;
        public int Color;
        public bool CollectHidden;
        public QuateRix.Core.SlicePicture Picture;
        public int FrontCount;
        public int BackCount;
    }

    // A point rounded to hundredths of a millimetre (coordinates are in feet).
    private struct PointKey : IEquatable<PointKey>
    {
        /// <summary>
        /// One foot is 304.8 mm, so scaling by 30480 gives hundredths of a millimetre; X = 1.0 ft
        /// gives KeyX 30480. Coordinates that round to the same hundredth share a key, which lets
        /// shared triangle edges match after floating-point transforms.
        /// </summary>
        public long KeyX;
        public long KeyY;
        public long KeyZ;

        public PointKey(XYZ point)
        {
            KeyX = (long)Math.Round(point.X * 30480.0);
            KeyY = (long)Math.Round(point.Y * 30480.0);
            KeyZ = (long)Math.Round(point.Z * 30480.0);
        }

        public bool Equals(PointKey other)
        {
            return KeyX == other.KeyX && KeyY == other.KeyY && KeyZ == other.KeyZ;
        }

        public override bool Equals(object obj)
        {
            if (obj is PointKey other)
            {
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(KeyX * 73856093L ^ KeyY * 19349663L ^ KeyZ * 83492791L);
        }

        /// <summary>
        /// Orders keys lexicographically by X, then Y, then Z. RecordEdge uses it to put an edge's
        /// two ends in a fixed order; equal keys are filtered out before this is called.
        /// </summary>
        public bool IsBefore(PointKey other)
        {
            if (KeyX == other.KeyX)
            {
                if (KeyY == other.KeyY)
                {
                    return KeyZ < other.KeyZ;
                }
                return KeyY < other.KeyY;
            }
            return KeyX < other.KeyX;
        }
    }

    /// <summary>
    /// One entry of the edge table: the first-seen exact ends, how many triangles used the edge,
    /// the first triangle's side, and whether any later triangle faced differently.
    /// </summary>
    private sealed class EdgeRecord
    {
        public XYZ Start;
        public XYZ End;
        public int Count;
        public int Side;
        public bool Mixed;
    }
}
