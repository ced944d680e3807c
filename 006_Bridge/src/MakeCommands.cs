using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Protocol;
using QuateRix.Revit;

namespace Bridge;

/// <summary>
/// The two commands that build walls and floors from typed lists. Each one then checks
/// its own work against the scan.
/// </summary>
internal static class MakeCommands
{
    /// <summary>
    /// Writes walls where they are told to go, then measures its own work.
    ///
    /// The walls go through the TormeTia add-in's wall builder (Fast Wall). Without it
    /// the command does not run.
    ///
    /// Each wall is a centre line, a thickness, and a base and top in mm. The base and
    /// top are given for all walls or per wall with base= / top=.
    ///
    /// After building it reports how many walls were made and, per wall, how far the
    /// scanned points near its faces lie from those faces.
    /// </summary>
    internal static PipeResponse HandleMakeWall(UIApplication uiapp, Document doc, PipeRequest req)
    {
        if (App.MakeWalls == null) throw new InvalidOperationException(
            "make_wall needs the TormeTia add-in (Fast Wall builds the walls).");
        var watch = Stopwatch.StartNew();

        // Base and top for all walls are optional here. Each wall must still end up with both.
        double? commonBase = req.Get("base") != null ? req.Num("base", 0) : (double?)null;
        double? commonTop = req.Get("top") != null ? req.Num("top", 0) : (double?)null;

        // A blank or missing type name becomes null rather than an empty string.
        var order = new WallOrder { WallType = Trimmed(req.Get("wallType")) };
        int n = 0;
        foreach (var entry in WallEntries(req.Get("walls") ?? throw new ArgumentException("'walls' is required")))
        {
            n++;
            string[] bars = entry.Split('|');
            // The first bar must hold exactly five numbers: start x y, end x y, thickness. All are
            // in mm.
            double[] start = Numbers(bars[0], "wall " + n);
            if (start.Length != 5) throw new ArgumentException(
                $"wall {n}: use 'x1 y1 x2 y2 thickness [| base=z] [| top=z] [| one] [| name=...] [| est]'");
            // Per-wall base= and top= override the values given for all walls.
            double? b = commonBase, t = commonTop;
            var w = new WallLine
            {
                A = Units.ToPoint(start[0], start[1], 0),
                B = Units.ToPoint(start[2], start[3], 0),
                Thickness = Units.ToFeet(start[4]),
            };
            var notes = new List<string>();
            foreach (var (key, val) in Options(bars))
            {
                // A later base= or top= in the same entry replaces an earlier one.
                if (key == "base") b = Dbl(val, n);
                else if (key == "top") t = Dbl(val, n);
                else if (key == "one") { w.OneSided = true; notes.Add("one face scanned, thickness assumed"); }
                else if (key == "name") notes.Add(val);
                else if (key == "est" || key == "estimated") notes.Add("estimated");
                else if (key == "id")
                {
                    // An id must be a positive whole number. Its wall is handed to the builder as
                    // Existing.
                    if (!long.TryParse(val, out long existing) || existing <= 0)
                        throw new ArgumentException($"wall {n}: id= needs a wall id");
                    w.Existing = existing;
                }
                else throw new ArgumentException($"wall {n}: unknown option '{key}' (base=, top=, one, name=, est, id=)");
            }
            if (b == null || t == null) throw new ArgumentException(
                $"wall {n}: give 'base' and 'top' (mm), for all walls or with base= / top=");
            // The top must be at least 100 mm above the base. A smaller gap or an inverted pair is
            // rejected.
            if (t - b < 100) throw new ArgumentException($"wall {n}: its top is not above its base");
            if (w.A.DistanceTo(w.B) < Units.ToFeet(50)) throw new ArgumentException($"wall {n} is shorter than 50 mm");
            // The thickness bounds are checked in mm, before conversion to feet.
            if (start[4] < 30 || start[4] > 1500)
                throw new ArgumentException($"wall {n}: thickness {start[4]:0} mm is out of 30..1500");
            w.Bottom = Units.ToFeet(b.Value);
            w.Top = Units.ToFeet(t.Value);
            w.Comment = "QuateRix; scanned thickness " + start[4].ToString("0", CultureInfo.InvariantCulture) +
                        " mm" + (notes.Count > 0 ? "; " + string.Join(", ", notes) : "");
            order.Walls.Add(w);
        }
        // Input holding only separators gives no entries, and is rejected before anything is
        // built.
        if (order.Walls.Count == 0) throw new ArgumentException("'walls' has no wall");

        var built = App.MakeWalls(uiapp.ActiveUIDocument, order);

        var r = new JsonWriter().BeginObject(null);
        r.WriteValue("made", built.Lines).WriteValue("walls", built.Ids.Count(id => id != null));
        // The walls already exist at this point, so a failing check is reported in the result and
        // never undoes or fails the build.
        try { FitCheck(doc, built.Ids, r); }
        catch (Exception e) { r.WriteValue("fitCheck", "not done: " + e.Message); }
        r.WriteValue("undo", "Revit Undo: 'TormeTia: QuateRix walls'").WriteValue("ms", watch.ElapsedMilliseconds);
        Log.Write($"make_wall: {built.Ids.Count(id => id != null)}/{order.Walls.Count} walls, {watch.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(r.EndObject().ToString());
    }

    /// <summary>
    /// Writes floors where they are told to go, then measures its own work.
    ///
    /// The floors go through the TormeTia add-in's floor builder. Without it the
    /// command does not run.
    ///
    /// Each floor is a top height in mm, a thickness in mm and a boundary of points at
    /// that top height.
    ///
    /// After building it reports how many floors were made and, per floor, how far the
    /// scanned points inside its boundary lie from its top.
    /// </summary>
    internal static PipeResponse HandleMakeFloor(UIApplication uiapp, Document doc, PipeRequest req)
    {
        if (App.MakeFloors == null) throw new InvalidOperationException(
            "make_floor needs the TormeTia add-in.");
        var watch = Stopwatch.StartNew();

        var order = new FloorOrder { FloorType = Trimmed(req.Get("floorType")) };
        int n = 0;
        foreach (var entry in WallEntries(req.Get("floors") ?? throw new ArgumentException("'floors' is required")))
        {
            n++;
            string[] bars = entry.Split('|');
            int colon = bars[0].IndexOf(':');
            if (colon < 0) throw new ArgumentException(
                $"floor {n}: use 'top thickness : x y, x y, x y, ... [| name=...] [| est]'");
            // Only the text before ':' holds top and thickness. The points follow it.
            double[] spec = Numbers(bars[0].Substring(0, colon), "floor " + n);
            if (spec.Length != 2) throw new ArgumentException($"floor {n}: 'top thickness' before ':'");
            // Floor thickness must be 20..2000 mm. The top height itself is not bounded.
            if (spec[1] < 20 || spec[1] > 2000)
                throw new ArgumentException($"floor {n}: thickness {spec[1]:0} mm is out of 20..2000");
            var floor = new FloorShape { Top = Units.ToFeet(spec[0]), Thickness = Units.ToFeet(spec[1]) };
            foreach (var pair in bars[0].Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double[] p = Numbers(pair.Replace(',', ' '), "floor " + n);
                if (p.Length != 2) throw new ArgumentException($"floor {n}: point '{pair.Trim()}' is not 'x y'");
                // Every boundary point is placed at the floor's top height, converted from mm.
                floor.Boundary.Add(Units.ToPoint(p[0], p[1], spec[0]));
            }
            // A closing point that repeats the first within 1 mm is dropped, but only when more
            // than 3 points were given, so a closed triangle of four points becomes three.
            if (floor.Boundary.Count > 3 && floor.Boundary[0].DistanceTo(floor.Boundary[floor.Boundary.Count - 1]) < Units.ToFeet(1))
                floor.Boundary.RemoveAt(floor.Boundary.Count - 1);
            if (floor.Boundary.Count < 3) throw new ArgumentException($"floor {n}: at least 3 points");
            var notes = new List<string>();
            foreach (var (key, val) in Options(bars))
            {
                if (key == "name") notes.Add(val);
                else if (key == "est" || key == "estimated") notes.Add("estimated");
                else throw new ArgumentException($"floor {n}: unknown option '{key}' (name=, est)");
            }
            floor.Comment = "QuateRix; scanned top " + spec[0].ToString("0", CultureInfo.InvariantCulture) +
                            " mm, thickness " + spec[1].ToString("0", CultureInfo.InvariantCulture) +
                            " mm" + (notes.Count > 0 ? "; " + string.Join(", ", notes) : "");
            order.Floors.Add(floor);
        }
        if (order.Floors.Count == 0) throw new ArgumentException("'floors' has no floor");

        var built = App.MakeFloors(uiapp.ActiveUIDocument, order);

        var r = new JsonWriter().BeginObject(null);
        r.WriteValue("made", built.Lines).WriteValue("floors", built.Ids.Count(id => id != null));
        // The floors already exist, so a failing check goes into the result instead of failing the
        // command.
        try { FitCheck(doc, order, built.Ids, r); }
        catch (Exception e) { r.WriteValue("fitCheck", "not done: " + e.Message); }
        r.WriteValue("undo", "Revit Undo: 'TormeTia: QuateRix floors'").WriteValue("ms", watch.ElapsedMilliseconds);
        Log.Write($"make_floor: {built.Ids.Count(id => id != null)}/{order.Floors.Count} floors, {watch.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(r.EndObject().ToString());
    }

    // --- Argument tools -----------------------------------------------------------

    private static string Trimmed(string p) => string.IsNullOrWhiteSpace(p) ? null : p.Trim();

    /// <summary>An entry list: entries are ';'- or newline-separated, '|'-joined bars.</summary>
    private static IEnumerable<string> WallEntries(string p) =>
        p.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
         .Select(s => s.Trim()).Where(s => s.Length > 0);

    private static IEnumerable<(string key, string value)> Options(string[] bars)
    {
        for (int i = 1; i < bars.Length; i++)
        {
            var s = bars[i].Trim();
            if (s.Length == 0) continue;
            int eq = s.IndexOf('=');
            // Keys are trimmed and lower-cased, so "Base=" and "base =" both match. Values keep
            // their case.
            var key = (eq < 0 ? s : s.Substring(0, eq)).Trim().ToLowerInvariant();
            // A bare flag such as "one" gives an empty value.
            var val = eq < 0 ? "" : s.Substring(eq + 1).Trim();
            yield return (key, val);
        }
    }

    private static double Dbl(string p, int wall) =>
        double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
            : throw new ArgumentException($"wall {wall}: '{p}' is not a number");

    private static double[] Numbers(string p, string what)
    {
        try
        {
            // Commas count as separators too, so "x1,y1 x2" parses the same as spaces.
            return p.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }
        catch (FormatException)
        {
            // Only a badly formed number is turned into this message. The caller checks how many
            // numbers there are.
            throw new ArgumentException(what + ": '" + p.Trim() + "' is not a list of numbers");
        }
    }

    // --- Measuring their own work -------------------------------------------------

    /// <summary>
    /// How far the scanned points near a built wall's faces lie from those faces.
    ///
    /// Points are taken within the wall's height (200 mm clear of its bottom and top)
    /// and along its length (100 mm clear of each end). Each point within 60 mm of a
    /// face gives its distance from that face.
    /// </summary>
    private static void FitCheck(Document doc, List<ElementId> made, JsonWriter r)
    {
        // 60 mm is the widest gap counted as lying on a face. The 100 mm and 200 mm margins keep
        // ends, top and bottom out of the sample.
        double maxAsk = Units.ToFeet(60), edge = Units.ToFeet(100), span = Units.ToFeet(200);
        r.BeginArray("fitCheck");
        for (int i = 0; i < made.Count; i++)
        {
            // A wall that was not built is skipped, but the reported "wall" number stays i + 1, so
            // it matches the input order.
            if (made[i] == null) continue;
            if (!(doc.GetElement(made[i]) is Wall w)) continue;
            if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
            var box = w.get_BoundingBox(null);
            var p0 = line.GetEndPoint(0);
            var q = line.GetEndPoint(1);
            var along = new XYZ(q.X - p0.X, q.Y - p0.Y, 0).Normalize();
            var across = new XYZ(-along.Y, along.X, 0);
            double length = new XYZ(q.X - p0.X, q.Y - p0.Y, 0).GetLength();
            double half = w.Width / 2, lo = box.Min.Z + span, hi = box.Max.Z - span;
            var offsets = new List<double>();
            // A wall 200 mm long or shorter, or 400 mm tall or shorter, has nothing left after the
            // end and height margins. It is still listed, with zero points.
            if (length > 2 * edge && hi > lo)
            {
                // The search box reaches half the width plus 60 mm past the centre line, so points
                // up to 60 mm outside either face are still collected.
                double pad = half + maxAsk;
                var lowp = new XYZ(Math.Min(p0.X, q.X) - pad, Math.Min(p0.Y, q.Y) - pad, lo);
                var highp = new XYZ(Math.Max(p0.X, q.X) + pad, Math.Max(p0.Y, q.Y) + pad, hi);
                foreach (var hp in SectionScanner.CollectPoints(doc, lowp, highp, 10, 80000))
                {
                    var rel = new XYZ(hp.X - p0.X, hp.Y - p0.Y, 0);
                    double t = rel.DotProduct(along);
                    // This keeps only points whose position along the wall lies 100 mm inside each
                    // end, so end faces and neighbouring walls are left out.
                    if (t < edge || t > length - edge) continue;
                    double across1 = Math.Abs(rel.DotProduct(across));
                    // The distance from the centre line minus half the width is near zero for a
                    // point on either face. For a 200 mm wall, a point 110 mm off centre gives 10
                    // mm, and so does a point 90 mm off centre.
                    double dev = Math.Abs(across1 - half);
                    if (dev > maxAsk) continue;
                    offsets.Add(Units.ToMillimetres(dev));
                }
            }
            r.BeginObject(null).WriteValue("wall", i + 1).WriteValue("id", made[i].ToString()).WriteValue("widthMm", Math.Round(Units.ToMillimetres(w.Width), 1));
            ObservedSpread(r, offsets);
            r.EndObject();
        }
        r.EndArray();
    }

    /// <summary>
    /// How far the scanned points inside a built floor's boundary lie from its top.
    ///
    /// Points are taken within 40 mm above or below the top, and each one inside the
    /// boundary gives its distance from the top.
    /// </summary>
    private static void FitCheck(Document doc, FloorOrder order, List<ElementId> made, JsonWriter r)
    {
        // Points are searched within 40 mm above and below the built top, inside the floor's
        // bounding box in plan.
        double offset = Units.ToFeet(40);
        r.BeginArray("fitCheck");
        for (int i = 0; i < made.Count; i++)
        {
            if (made[i] == null) continue;
            if (!(doc.GetElement(made[i]) is Floor f)) continue;
            var box = f.get_BoundingBox(null);
            // The top of the bounding box is used as the built floor's top and is measured against
            // the scan.
            double level = box.Max.Z;
            // The built ids must be in the same order as order.Floors, because index i picks the
            // boundary drawn for the i-th requested floor.
            var poly = order.Floors[i].Boundary;
            var hits = new List<double>();
            foreach (var p in SectionScanner.CollectPoints(doc,
                         new XYZ(box.Min.X, box.Min.Y, level - offset),
                         new XYZ(box.Max.X, box.Max.Y, level + offset), 20, 80000))
            {
                // The bounding box is rectangular, so points outside the drawn boundary are
                // dropped here.
                if (!Inside(poly, p)) continue;
                hits.Add(Units.ToMillimetres(Math.Abs(p.Z - level)));
            }
            r.BeginObject(null).WriteValue("floor", i + 1).WriteValue("id", made[i].ToString())
             .WriteValue("topMm", Math.Round(Units.ToMillimetres(level), 1))
             .WriteValue("thicknessMm", Math.Round(Units.ToMillimetres(box.Max.Z - box.Min.Z), 1));
            ObservedSpread(r, hits);
            r.EndObject();
        }
        r.EndArray();
    }

    /// <summary>Whether a point is inside a simple polygon, by ray casting.</summary>
    private static bool Inside(List<XYZ> poly, XYZ p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // The two Y comparisons differing means this edge crosses the horizontal line through
            // p.Y, so the Y values here are never equal and the division cannot be by zero.
            if (poly[i].Y > p.Y != poly[j].Y > p.Y
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    private static void ObservedSpread(JsonWriter r, List<double> offsets)
    {
        offsets.Sort();
        r.WriteValue("points", offsets.Count);
        // With fewer than 30 points the spread is not reported, so one or two stray hits never
        // decide the verdict.
        if (offsets.Count < 30) { r.WriteValue("verdict", "not seen by the scan"); return; }
        // For an even count this takes the upper middle value. With 40 offsets the median is index
        // 20 and p90 is index 36.
        double median = offsets[offsets.Count / 2];
        double p90 = offsets[(int)(offsets.Count * 0.9)];
        r.WriteValue("medianMm", Math.Round(median, 1)).WriteValue("p90Mm", Math.Round(p90, 1))
         .WriteValue("verdict", median <= 10 ? "fits the scan" : median <= 20 ? "close: check" : "off: re-measure");
    }
}
