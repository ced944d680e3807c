/*
 * Turns a make_pipe request into a pipe order, builds it through the App.MakePipes hook, and
 * returns a JSON report. Execute first parses every pipe entry and its options and validates it,
 * then parses the elbow and tee joins, which refer to pipes by 1-based position. After the build
 * it writes counts from the result. FitCheck then measures each built pipe against nearby scan
 * points and appends a verdict per pipe. If FitCheck throws, the response records that and the
 * request still succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using QuateRix.Protocol;
using QuateRix.Revit;

namespace Bridge;

/// <summary>QuateRix.make_pipe: the TormeTia add-in's pipe tools draw the pipes with their elbows and tees
/// and tell back which joins were made. After the build each pipe is checked against the scan points
/// around it and the verdict goes into the response.</summary>
internal static class MakePipeCommand
{
    public static PipeResponse Execute(UIApplication app, Document doc, PipeRequest req)
    {
        // The hook is checked before any parsing, so a missing add-in fails fast, whatever the
        // request holds.
        if (App.MakePipes == null)
            throw new InvalidOperationException("make_pipe needs the TormeTia add-in (its pipe tools build the pipes).");
        var sw = Stopwatch.StartNew();
        // The default insulation in mm applies to every pipe unless that pipe's own ins= option
        // replaces it.
        double insDefault = req.Num("insulation", 0);

        var order = new PipeOrder
        {
            PipeType = Clean(req.Get("pipeType")),
            System = Clean(req.Get("system")),
            SystemClass = Clean(req.Get("systemClass"))
        };

        // After the loop idx equals the number of pipe entries, and the join check uses it as the
        // highest valid pipe number.
        int idx = 0;
        foreach (var part in Lines(req.Get("pipes") ?? throw new ArgumentException("'pipes' is required")))
        {
            idx++;
            // The first '|' field holds the numbers and the rest are options, e.g. "0 0 0 1000 0 0
            // 60 | ins=10 | est".
            var fields = part.Split('|');
            var numbers = Numbers(fields[0], idx);
            if (numbers.Length != 7) throw new ArgumentException(
                $"pipe {idx}: use 'x1 y1 z1 x2 y2 z2 outsideDiameter [| ins=30] [| name=...] [| est]'");

            var pipe = new PipeLine
            {
                A = Units.ToPoint(numbers[0], numbers[1], numbers[2]),
                B = Units.ToPoint(numbers[3], numbers[4], numbers[5]),
                Outside = Units.ToFeet(numbers[6]),
                Insulation = Units.ToFeet(insDefault)
            };
            var words = new List<string>();
            foreach (string option in fields.Skip(1).Select(o => o.Trim()).Where(o => o.Length > 0))
            {
                // Keys are matched case-insensitively, and an option without '=' gets an empty
                // value, which only est/estimated accepts.
                int eq = option.IndexOf('=');
                string key = (eq < 0 ? option : option.Substring(0, eq)).Trim().ToLowerInvariant();
                string value = eq < 0 ? "" : option.Substring(eq + 1).Trim();
                if (key == "ins") pipe.Insulation = Units.ToFeet(double.Parse(value, CultureInfo.InvariantCulture));
                else if (key == "dn") pipe.Nominal = Units.ToFeet(double.Parse(value, CultureInfo.InvariantCulture));
                else if (key == "name") words.Add(value);
                else if (key == "est" || key == "estimated") words.Add("estimated");
                else throw new ArgumentException($"pipe {idx}: unknown option '{option}' (ins=, dn=, name=, est)");
            }
            // Both sides are in feet, so the 20 mm limit is converted before comparing.
            if (pipe.A.DistanceTo(pipe.B) < Units.ToFeet(20)) throw new ArgumentException($"pipe {idx} is shorter than 20 mm");
            // The outside diameter includes insulation on both sides: 60 mm outside with ins=30
            // leaves 0 mm and is rejected, while ins=25 leaves 10 mm and passes.
            if (pipe.Outside - 2 * pipe.Insulation < Units.ToFeet(6))
                throw new ArgumentException($"pipe {idx}: the insulation leaves no pipe inside the {numbers[6]:0} mm outside");
            // For example 60 mm with 10 mm insulation and est gives "QuateRix LOD 350; scanned
            // outside 60 mm, insulation 10 mm; estimated".
            pipe.Comment = $"QuateRix LOD 350; scanned outside {numbers[6].ToString("0", CultureInfo.InvariantCulture)} mm"
                         + (pipe.Insulation > 0 ? $", insulation {Units.ToMillimetres(pipe.Insulation).ToString("0", CultureInfo.InvariantCulture)} mm" : "")
                         + (words.Count > 0 ? "; " + string.Join(", ", words) : "");
            order.Pipes.Add(pipe);
        }
        if (order.Pipes.Count == 0) throw new ArgumentException("'pipes' has no pipe");

        // Joins are optional, and an absent value splits into no entries.
        foreach (string part in Lines(req.Get("joins") ?? ""))
        {
            var words = part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A join needs exactly a kind and two distinct pipe numbers in 1..idx; "tee 2 5"
            // stores main index 1 and branch index 4.
            if (words.Length != 3 || !int.TryParse(words[1], out int i) || !int.TryParse(words[2], out int j)
                || i < 1 || j < 1 || i > idx || j > idx || i == j)
                throw new ArgumentException($"join '{part}': use 'elbow i j' or 'tee main branch' with pipe numbers 1..{idx}");
            if (words[0].Equals("elbow", StringComparison.OrdinalIgnoreCase)) order.Elbows.Add(new[] { i - 1, j - 1 });
            else if (words[0].Equals("tee", StringComparison.OrdinalIgnoreCase)) order.Tees.Add(new[] { i - 1, j - 1 });
            else throw new ArgumentException($"join '{part}': 'elbow' or 'tee'");
        }

        var result = App.MakePipes(app.ActiveUIDocument, order);
        var r = new JsonWriter().BeginObject(null);
        r.WriteValue("pipeType", result.PipeType).WriteValue("system", result.System)
            .WriteValue("made", result.Lines)
            .WriteValue("pipes", result.Ids.Count(id => id != null))
            .WriteValue("elbows", result.Elbows).WriteValue("tees", result.Tees)
            .WriteValue("jointsNotMade", result.Refused);
        // FitCheck writes its array straight into r, so any exception is turned into a fitCheck
        // text entry instead.
        try { FitCheck(doc, result.Ids, r); }
        catch (Exception ex) { r.WriteValue("fitCheck", "not done: " + ex.Message); }
        r.WriteValue("undo", "Revit Undo: 'TormeTia: QuateRix pipes'");
        r.WriteValue("ms", sw.ElapsedMilliseconds);
        Log.Write($"make_pipe: {result.Ids.Count(id => id != null)}/{order.Pipes.Count} pipes, " +
                  $"{result.Elbows} elbows, {result.Tees} tees, {result.Refused} refused, {sw.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(r.EndObject().ToString());
    }

    private static string Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Entries are separated by new lines or semicolons; blank entries are skipped.</summary>
    private static IEnumerable<string> Lines(string text) =>
        text.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 0);

    /// <summary>
    /// Numbers may be separated by spaces, tabs or commas, so decimals must use '.' under the
    /// invariant culture.
    /// </summary>
    private static double[] Numbers(string text, int pipe)
    {
        try
        {
            return text.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(n => double.Parse(n, CultureInfo.InvariantCulture))
                       .ToArray();
        }
        catch (FormatException)
        {
            // A parse failure is reported against the 1-based pipe number so the caller can find
            // the bad entry.
            throw new ArgumentException($"pipe {pipe}: '{text.Trim()}' is not a list of numbers");
        }
    }

    /// <summary>Compares each built pipe with the scan points around it.</summary>
    private static void FitCheck(Document doc, List<ElementId> ids, JsonWriter r)
    {
        // The 40 mm padding both widens the point box and caps how far from a pipe surface a point
        // may lie and still count.
        double padding = Units.ToFeet(40);
        // outsideHalf is the outer radius plus insulation thickness, and falls back to Diameter
        // when the outer-diameter parameter is missing.
        var made = new List<(int number, XYZ a, XYZ b, double outsideHalf)>();
        // Null ids and elements that are not pipes with a line location are skipped, but number
        // keeps their 1-based request position.
        for (int i = 0; i < ids.Count; i++)
            if (ids[i] is ElementId id && doc.GetElement(id) is Pipe pipe && pipe.Location is LocationCurve where)
                made.Add((i + 1, where.Curve.GetEndPoint(0), where.Curve.GetEndPoint(1),
                          (pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() ?? pipe.Diameter) / 2
                          + (pipe.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS)?.AsDouble() ?? 0)));
        if (made.Count == 0) return;
        // The box encloses all pipe ends widened by each radius and then by the padding, so scan
        // points on the outer surfaces fall inside it.
        var bbMin = new XYZ(made.Min(p => Math.Min(p.a.X, p.b.X) - p.outsideHalf),
                            made.Min(p => Math.Min(p.a.Y, p.b.Y) - p.outsideHalf),
                            made.Min(p => Math.Min(p.a.Z, p.b.Z) - p.outsideHalf)) - new XYZ(padding, padding, padding);
        var bbMax = new XYZ(made.Max(p => Math.Max(p.a.X, p.b.X) + p.outsideHalf),
                            made.Max(p => Math.Max(p.a.Y, p.b.Y) + p.outsideHalf),
                            made.Max(p => Math.Max(p.a.Z, p.b.Z) + p.outsideHalf)) + new XYZ(padding, padding, padding);

        // There is one gap list per checked pipe, in the same order as made.
        var closest = made.Select(_ => new List<double>()).ToList();
        foreach (XYZ point in SectionScanner.CollectPoints(doc, bbMin, bbMax, 4.0, 250_000))
        {
            // Each point counts for at most one pipe: the one whose surface is nearest, provided
            // it is under 40 mm away.
            int on = -1;
            double gap = padding;
            for (int i = 0; i < made.Count; i++)
            {
                var (_, a, b, outsideHalf) = made[i];
                XYZ span = b - a;
                double spanLength = span.DotProduct(span);
                // along is the point's projection onto the segment as a fraction; 0 to 1 lies
                // between the ends, and a zero-length span projects onto a.
                double along = spanLength > 0 ? (point - a).DotProduct(span) / spanLength : 0;
                if (along < 0 || along > 1) continue;
                // This is the distance from the axis minus the radius, taken as an absolute value:
                // with a 30 mm radius, a point 33 mm or 27 mm from the axis both give 3 mm.
                double outside = Math.Abs(point.DistanceTo(a + span * along) - outsideHalf);
                if (outside < gap) { gap = outside; on = i; }
            }
            if (on >= 0) closest[on].Add(Units.ToMillimetres(gap));
        }

        r.BeginArray("fitCheck");
        for (int i = 0; i < made.Count; i++)
        {
            var sizes = closest[i];
            sizes.Sort();
            r.BeginObject(null).WriteValue("pipe", made[i].number).WriteValue("points", sizes.Count);
            // Fewer than 30 matched points is treated as too little evidence for a measurement.
            if (sizes.Count < 30)
                r.WriteValue("verdict", "not seen by the scan");
            else
            {
                // Both indices stay in range after sorting; with 30 points the median is sizes[15]
                // and the 90th percentile is sizes[27].
                double median = sizes[sizes.Count / 2];
                double close = sizes[(int)(sizes.Count * 0.90)];
                r.WriteValue("medianMm", Math.Round(median, 1)).WriteValue("p90Mm", Math.Round(close, 1))
                 .WriteValue("verdict", median <= 10 ? "fits the scan"
                              : median <= 20 ? "close: check" : "off: re-measure");
            }
            r.EndObject();
        }
        r.EndArray();
    }
}
