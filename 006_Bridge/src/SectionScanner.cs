/*
 * Turns point cloud data into text findings, one mode per request, for judging pipe-like objects.
 * Execute opens one JsonWriter object, lets circle, profile or extent write their fields into it,
 * then adds the elapsed time and closes it. Every mode reads the scan through CollectPoints, which
 * gathers points from each point cloud instance inside an axis-aligned box. Circle and profile
 * both go through circleCut, which cuts a thin slab, flattens it to millimetre 2D points, fits a
 * circle robustly and measures how much of that circle holds inliers. Extent reports per-axis
 * percentiles instead.
 */
using Autodesk.Revit.DB;
using QuateRix.Protocol;
using TormeTia.Core.Fitting;
using TormeTia.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Bridge
{
    /// <summary>
    /// Point cloud profiles, for judging a pipe:
    /// "circle" cuts one slice and fits a circle to the scan points in it,
    /// "profile" runs that along an axis in steps until the object ends,
    /// "extent" says where the scan really is, so a diagram box can be cut.
    /// </summary>
    internal static class SectionScanner
    {
        public static PipeResponse Execute(Document doc, PipeRequest req)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string mode = (req.Get("mode") ?? "circle").ToLowerInvariant();
            // The object opened here is closed on the return line, so the mode methods only add
            // fields to it. An unknown mode throws before any text is returned.
            JsonWriter note = new JsonWriter().BeginObject(null).WriteValue("mode", mode);
            switch (mode)
            {
                case "circle": circle(doc, req, note); break;
                case "profile": profile(doc, req, note); break;
                case "extent": extent(doc, req, note); break;
                default: throw new ArgumentException("mode: circle, profile or extent");
            }
            note.WriteValue("ms", watch.ElapsedMilliseconds);
            return ToolDispatcher.TextResponse(note.EndObject().ToString());
        }

        /// <summary>The scan points of all point clouds inside the box, thinned to <paramref name="step"/> millimetres and shared out by <paramref name="maxPoints"/>.</summary>
        public static List<XYZ> CollectPoints(Document doc, XYZ min, XYZ max, double step, int maxPoints = 400000)
        {
            List<double> coords = new List<double>();
            List<PointCloudInstance> clouds = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>().ToList();
            foreach (PointCloudInstance cloud in clouds)
                PointCloudSlicer.Collect(cloud, min, max, Transform.Identity, Units.ToFeet(step), maxPoints / Math.Max(1, clouds.Count), coords, null);
            List<XYZ> points = new List<XYZ>(coords.Count / 3);
            // The i + 2 bound skips a trailing incomplete triple instead of reading past the end.
            for (int i = 0; i + 2 < coords.Count; i += 3)
                points.Add(new XYZ(coords[i], coords[i + 1], coords[i + 2]));
            return points;
        }

        static void circle(Document doc, PipeRequest req, JsonWriter note)
        {
            string axis = (req.Get("axis") ?? "z").ToLowerInvariant();
            XYZ centre = Units.ToPoint(req.Need("x"), req.Need("y"), req.Need("z"));
            // The size is clamped to 100..20000 mm with a default of 2000 and then halved, so the
            // default gives a slab reaching 1000 mm each side of the centre in the two in-plane
            // axes.
            double size = Units.ToFeet(Math.Max(100, Math.Min(20000, req.Num("size", 2000)))) / 2;
            // The thickness is clamped to 5..500 mm and halved as well, so the default 40 mm gives
            // ±20 mm across the cut axis.
            double thickness = Units.ToFeet(Math.Max(5, Math.Min(500, req.Num("thickness", 40)))) / 2;

            SliceFit fit = circleCut(doc, axis, centre, size, thickness, out int points);
            note.WriteValue("axis", axis);
            note.WritePoint("sliceCentre", centre);
            // Both halves are doubled again so the note reports the full width and thickness.
            note.WriteNumber("size", size * 2);
            note.WriteNumber("thickness", thickness * 2);
            note.WriteValue("points", points);
            circleNote(note, fit, axis, centre);
        }

        /// <summary>Walks up the z axis in steps and fits the intersection circle at each station.</summary>
        static void profile(Document doc, PipeRequest req, JsonWriter note)
        {
            double x = req.Need("x"), y = req.Need("y");
            double zMin = req.Need("zMin"), zMax = req.Need("zMax");
            // Stations are never closer than 10 mm apart, and the default spacing is 100 mm.
            double step = Math.Max(10, req.Num("step", 100));
            double size = Units.ToFeet(Math.Max(100, Math.Min(20000, req.Num("size", 2000)))) / 2;
            double thickness = Units.ToFeet(Math.Max(5, Math.Min(200, req.Num("thickness", 30)))) / 2;
            if (zMax <= zMin)
                throw new ArgumentException("zMax must be above zMin");

            // For example, zMin 0, zMax 950 and step 100 give floor(9.5) + 1 = 10 stations, at 0
            // through 900. The count is capped at 80, and zMax itself is only a station when the
            // range divides evenly.
            int levels = Math.Min(80, (int)Math.Floor((zMax - zMin) / step) + 1);
            note.BeginArray("levels");
            for (int i = 0; i < levels; i++)
            {
                double z = zMin + i * step;
                XYZ centre = Units.ToPoint(x, y, z);
                SliceFit fit = circleCut(doc, "z", centre, size, thickness, out int points);
                note.BeginObject(null);
                note.WriteValue("z", Math.Round(z, 1));
                note.WriteValue("points", points);
                // A null fit still produces an entry, holding its z, its point count and a null
                // diameter, so the stations stay in order.
                if (fit != null)
                {
                    note.WriteValue("diameter", Math.Round(fit.Circle.R * 2, 1));
                    note.WriteValue("centre", new[] { Math.Round(fit.Circle.Cx, 1), Math.Round(fit.Circle.Cy, 1) });
                    note.WriteValue("rms", Math.Round(fit.Rms, 1));
                    note.WriteValue("arcSeenDeg", fit.ArcSeenDeg);
                }
                else note.WriteValue("diameter", null);
                note.EndObject();
            }
            note.EndArray();
            note.WriteValue("note", "use levels with arcSeenDeg >= 120 for sizes; the others are weak (hidden, clutter or the end of the object)");
        }

        /// <summary>The spread of the scan points: percentiles per axis, so the box can be kept to the object.</summary>
        static void extent(Document doc, PipeRequest req, JsonWriter note)
        {
            XYZ min = Units.ToPoint(req.Need("minX"), req.Need("minY"), req.Need("minZ"));
            XYZ max = Units.ToPoint(req.Need("maxX"), req.Need("maxY"), req.Need("maxZ"));
            // The 5 mm thinning and the 200000-point cap keep large boxes cheap, while percentiles
            // still see the shape.
            List<XYZ> points = CollectPoints(doc, min, max, 5, 200000);
            note.WriteValue("points", points.Count);
            // Below 20 points only the count and the note are written, which also keeps Percentile
            // from indexing an empty list.
            if (points.Count < 20) { note.WriteValue("note", "too few points in the box"); return; }
            note.WriteValue("min", new[] { Math.Round(Percentile(points.Select(p => p.X), 0.02), 1), Math.Round(Percentile(points.Select(p => p.Y), 0.02), 1), Math.Round(Percentile(points.Select(p => p.Z), 0.02), 1) });
            note.WriteValue("max", new[] { Math.Round(Percentile(points.Select(p => p.X), 0.98), 1), Math.Round(Percentile(points.Select(p => p.Y), 0.98), 1), Math.Round(Percentile(points.Select(p => p.Z), 0.98), 1) });
            note.WriteValue("median", new[] { Math.Round(Percentile(points.Select(p => p.X), 0.50), 1), Math.Round(Percentile(points.Select(p => p.Y), 0.50), 1), Math.Round(Percentile(points.Select(p => p.Z), 0.50), 1) });
            note.WriteValue("note", "2nd..98th percentile of the points in the box: keep the box tight around one object, clutter inside it counts");
        }

        // =====================================================================
        // Internals
        // =====================================================================

        sealed class SliceFit { public Circle2 Circle; public double Rms; public double InlierShare; public double ArcSeenDeg; public int PointCount; }

        /// <summary>
        /// Cuts the scan with a slab 2 x <paramref name="halfDepth"/> thick across an axis and fits a circle robustly to the points in it,
        /// so points on whatever stands behind the object do not pull the circle sideways. ArcSeenDeg says how much of the circle the scan really saw.
        /// </summary>
        static SliceFit circleCut(Document doc, string axis, XYZ centre, double size, double halfDepth, out int points)
        {
            XYZ min, max;
            switch (axis)
            {
                // The slab is thin only across the chosen axis (±halfDepth) and spans ±size in the
                // other two.
                case "x": min = new XYZ(centre.X - halfDepth, centre.Y - size, centre.Z - size); max = new XYZ(centre.X + halfDepth, centre.Y + size, centre.Z + size); break;
                case "y": min = new XYZ(centre.X - size, centre.Y - halfDepth, centre.Z - size); max = new XYZ(centre.X + size, centre.Y + halfDepth, centre.Z + size); break;
                case "z": min = new XYZ(centre.X - size, centre.Y - size, centre.Z - halfDepth); max = new XYZ(centre.X + size, centre.Y + size, centre.Z + halfDepth); break;
                default: throw new ArgumentException("axis: z, x or y");
            }
            List<XYZ> inBox = CollectPoints(doc, min, max, 3, 150000);
            points = inBox.Count;
            // Fewer than 30 points in the slab gives no fit. The caller then reports a null
            // circle, but the point count is still set.
            if (inBox.Count < 30) return null;
            // The cut axis is dropped: x maps to (Y, Z), y to (X, Z) and z to (X, Y). Coordinates
            // become millimetres, so radius, centre and rms come out in millimetres.
            List<Vec2> flat = inBox.Select(p => axis == "x" ? new Vec2(Units.ToMillimetres(p.Y), Units.ToMillimetres(p.Z)) : axis == "y" ? new Vec2(Units.ToMillimetres(p.X), Units.ToMillimetres(p.Z)) : new Vec2(Units.ToMillimetres(p.X), Units.ToMillimetres(p.Y))).ToList();
            CircleFitResult fit;
            // When the fitter throws InvalidOperationException, the slice is treated the same as
            // one with no circle.
            try { fit = CircleFit2D.FitRobust(flat, 8, 2000, 1, Units.ToMillimetres(size)); } catch (InvalidOperationException) { return null; }
            // A fit that rests on fewer than 20 inlier points is discarded.
            if (fit.Inliers.Count < 20) return null;
            bool[] sector = new bool[36];
            foreach (int i in fit.Inliers)
            {
                // Atan2 gives -180..180 degrees, and adding 180 moves this to 0..360. Dividing by
                // 10 picks one of 36 sectors, and Math.Min keeps exactly 360 in sector 35. For
                // example, an inlier at 90° becomes 270, which is sector 27.
                double angle = Math.Atan2(flat[i].Y - fit.Circle.Cy, flat[i].X - fit.Circle.Cx) * 180 / Math.PI + 180;
                sector[Math.Min(35, (int)(angle / 10))] = true;
            }
            // ArcSeenDeg counts the occupied sectors times 10, so inliers over a quarter of the
            // circle give about 90. InlierShare divides the inlier count by every flattened point
            // in the slab.
            return new SliceFit { Circle = fit.Circle, Rms = fit.Rms, InlierShare = fit.Inliers.Count / (double)flat.Count, ArcSeenDeg = sector.Count(b => b) * 10, PointCount = flat.Count };
        }

        static void circleNote(JsonWriter p, SliceFit fit, string axis, XYZ centre)
        {
            if (fit == null) { p.WriteValue("circle", null).WriteValue("note", "too few points or no circle in this slice"); return; }
            // The fitted centre is converted from millimetres back to feet for the two in-plane
            // axes. The cut axis keeps the slice centre's own coordinate.
            XYZ c = axis == "x" ? new XYZ(centre.X, Units.ToFeet(fit.Circle.Cx), Units.ToFeet(fit.Circle.Cy))
                  : axis == "y" ? new XYZ(Units.ToFeet(fit.Circle.Cx), centre.Y, Units.ToFeet(fit.Circle.Cy))
                  : new XYZ(Units.ToFeet(fit.Circle.Cx), Units.ToFeet(fit.Circle.Cy), centre.Z);
            // Trust is "good" only when at least 120° is seen and rms is under 6 mm. Otherwise it
            // is "fair" from 60° and "poor" below that, so 150° with rms 8 still counts as fair.
            p.BeginObject("circle").WritePoint("centre", c).WriteValue("diameter", Math.Round(fit.Circle.R * 2, 1)).WriteValue("rms", Math.Round(fit.Rms, 1)).WriteValue("inlierShare", Math.Round(fit.InlierShare, 2)).WriteValue("arcSeenDeg", fit.ArcSeenDeg).WriteValue("trust", fit.ArcSeenDeg >= 120 && fit.Rms < 6 ? "good" : fit.ArcSeenDeg >= 60 ? "fair: little of the circle seen" : "poor: check with scan_section").EndObject();
        }

        /// <summary>The value at <paramref name="fraction"/> of the sorted values, in millimetres.</summary>
        internal static double Percentile(IEnumerable<double> values, double fraction)
        {
            // The index is round((n - 1) × fraction), so with 101 values and 0.02 it is index 2.
            // The result is converted from feet to millimetres.
            List<double> sorted = values.OrderBy(v => v).ToList();
            return Units.ToMillimetres(sorted[(int)Math.Round((sorted.Count - 1) * fraction)]);
        }
    }
}
