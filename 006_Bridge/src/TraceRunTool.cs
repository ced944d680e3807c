/*
 * Parses seed points given in millimetres and passes them, with a pipe or duct kind, to
 * App.TraceRuns. It writes one JSON object per returned result with its ends, length, size, stop
 * reasons and any problem, followed by a usage note and the elapsed milliseconds. The found count
 * also goes to the log.
 */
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

internal static class TraceRunTool
{
    // Traces one pipe or duct run per seed point (mm) with the TormeTia add-in's tools and reports
    // what each seed found as JSON.
    public static PipeResponse RunTrace(UIApplication app, PipeRequest request)
    {
        // The tracing hook is set only when the TormeTia add-in is loaded; without it nothing can
        // trace.
        if (App.TraceRuns == null)
        {
            throw new InvalidOperationException("trace_run needs the TormeTia add-in (its Fast tools trace the runs).");
        }
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Kind defaults to "pipe" and is only trimmed and lower-cased here; it is passed on
        // without checking its value.
        string kind = (request.Get("kind", (string)null) ?? "pipe").Trim().ToLowerInvariant();
        List<XYZ> seeds = new List<XYZ>();
        int seedNumber = 0;
        // Seeds are split on newlines or semicolons, and blank entries are dropped. Each seed
        // needs exactly three invariant-culture numbers split by spaces, tabs or commas, so "1000,
        // 2500.5 3000" parses while "1,5" reads as two numbers. seedNumber counts only non-empty
        // entries, matching the number shown in the error.
        foreach (string current in (from t in (request.Get("seeds", (string)null) ?? throw new ArgumentException("'seeds' is required")).Split(new char[2] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
             select t.Trim()).Where((string t) => t.Length > 0))
        {
            seedNumber++;
            string[] parts = current.Split(new char[3] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !parts.All((string t) => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                throw new ArgumentException($"seed {seedNumber}: use 'x y z' in mm");
            }
            seeds.Add(Units.ToPoint(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture)));
        }
        // The count limits are checked only after every seed has parsed, so a malformed seed is
        // reported before an over-long list.
        if (seeds.Count == 0)
        {
            throw new ArgumentException("'seeds' has no point");
        }
        if (seeds.Count > 60)
        {
            throw new ArgumentException("at most 60 seeds per call");
        }
        IList<TraceResult> results = App.TraceRuns(app.ActiveUIDocument, kind, seeds);
        JsonWriter writer = new JsonWriter().BeginObject(null).WriteValue("kind", kind).BeginArray("runs");
        // Each result is labelled by its position as i + 1.
        for (int i = 0; i < results.Count; i++)
        {
            TraceResult traceResult = results[i];
            writer.BeginObject(null).WriteValue("seed", i + 1).WriteValue("ok", traceResult.Ok);
            // Length is the straight distance between the two ends, rounded to whole millimetres.
            // A positive Diameter marks a round run; otherwise width, height and the height
            // direction, rounded to three decimals, describe a rectangular one.
            if (traceResult.Start != null)
            {
                writer.WritePoint("start", traceResult.Start).WritePoint("end", traceResult.End).WriteValue("lengthMm", Math.Round(Units.ToMillimetres(traceResult.Start.DistanceTo(traceResult.End))));
                if (traceResult.Diameter > 0.0)
                {
                    writer.WriteValue("outsideDiameterMm", Math.Round(Units.ToMillimetres(traceResult.Diameter), 1));
                }
                else
                {
                    writer.WriteValue("widthMm", Math.Round(Units.ToMillimetres(traceResult.Width), 1)).WriteValue("heightMm", Math.Round(Units.ToMillimetres(traceResult.Height), 1)).WriteValue("up", new double[3]
                    {
                        Math.Round(traceResult.HeightDir.X, 3),
                        Math.Round(traceResult.HeightDir.Y, 3),
                        Math.Round(traceResult.HeightDir.Z, 3)
                    });
                    if (traceResult.HeightAssumed)
                    {
                        writer.WriteValue("heightAssumed", true);
                    }
                }
                writer.WriteValue("startStop", traceResult.StartStop).WriteValue("endStop", traceResult.EndStop);
            }
            // The problem text is written whether or not ends were found.
            if (traceResult.Problem != null)
            {
                writer.WriteValue("problem", traceResult.Problem);
            }
            writer.EndObject();
        }
        writer.EndArray().WriteValue("note", "Sizes are the scanned outside (insulation included). Ends stop where the surface stops (bend, tee, reducer, wall, hidden part): join runs with elbows / tees in make_pipe / make_duct. Two seeds on one run give the same run: keep one.").WriteValue("ms", stopwatch.ElapsedMilliseconds);
        // Counts results with Ok set against all returned results.
        Log.Write($"trace_run ({kind}): {results.Count((TraceResult t) => t.Ok)}/{results.Count} found, {stopwatch.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(writer.EndObject().ToString());
    }
}
