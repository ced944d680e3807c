/*
 * Reads the scan points inside a millimetre box round one detail, hands them to the core ornament
 * fitter and writes its result as JSON for the pipe. Both public commands run the private Analyze,
 * which checks the box, samples points at a step set by the cell size and converts them to
 * millimetres. Both then use WriteResult, so they write the same fields. MakeOrnament goes on to
 * build the best candidate: it assembles a request with Request for the existing make_mesh or
 * make_object command and embeds that command's reply under "made".
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Core;
using QuateRix.Protocol;
using F = System.IO.File;
using Path = System.IO.Path;
using Space = System.IO.Directory;
using NS = System.DateTime;
using N = System.String;
using V = System.InvalidOperationException;

namespace Bridge;

/// <summary>
/// Fits the scan points inside a box round one detail to a shape with
/// <see cref="QuateRix.Core.Ornament.Analyze"/>, reports the fit and the shapes
/// tried, and can build the best one: a relief as a mesh, the rest as an object.
/// </summary>
internal static class OrnamentCommands
{
    /// <summary>
    /// Reports the fit without building anything; the ms value covers point collection plus
    /// fitting.
    /// </summary>
    public static PipeResponse AnalyzeOrnament(Document document, PipeRequest request)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        QuateRix.Core.Ornament.Result result = Analyze(document, request);
        JsonWriter json = new JsonWriter().BeginObject((string)null);
        WriteResult(json, result);
        json.WriteValue("ms", (object)stopwatch.ElapsedMilliseconds);
        // When no candidate fitted, result.Best is null and the residual prints as empty in this
        // log line.
        Log.Write($"analyze_ornament: {result.Kind}, {result.PointsUsed} points, " +
            $"residual {result.Best?.ResidualMm:0.00} mm, {stopwatch.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(json.EndObject().ToString());
    }

    /// <summary>
    /// Repeats the analysis from this request instead of taking an earlier result, then builds
    /// result.Best; when nothing fitted, the core's advice becomes the error text.
    /// </summary>
    public static PipeResponse MakeOrnament(UIApplication uiApp, Document document, PipeRequest request)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        QuateRix.Core.Ornament.Result result = Analyze(document, request);
        if (result.Best is null)
            throw new V("Nothing made: " + result.Advice);

        string? name = request.Get("name");
        // A seconds-resolution timestamp keeps default names apart, e.g. "QuateRix Ornament
        // 250314-091502".
        name ??= "QuateRix Ornament " + NS.Now.ToString("yyMMdd-HHmmss");
        // The category defaults to "Generic Models" in both branches. The note lists any estimated
        // values, so two entries give "; estimated: a; b", and it is empty when there are none.
        string category = request.Get("category") ?? "Generic Models";
        string note = result.Best.Estimated.Count > 0
            ? "; estimated: " + N.Join("; ", result.Best.Estimated) : "";

        PipeResponse made;
        // Only the "relief" kind goes through a mesh file; every other kind is built as an object
        // from its parts.
        if (result.Best.Kind == "relief")
        {
            // The scratch OBJ goes in a fixed subfolder of the temp folder, and WriteAllText
            // replaces any earlier file of the same name.
            string scratch = Path.Combine(Path.GetTempPath(), "QuateRix", "ornaments");
            Space.CreateDirectory(scratch);
            // Characters that Windows forbids in file names become '-', so "Rose 1/2" gives "Rose
            // 1-2.obj".
            string file = Path.Combine(scratch, Regex.Replace(name, @"[\\/:*?""<>|]", "-") + ".obj");
            // Names the mesh object after the ornament. If the OBJ has no "o QuateRix relief"
            // line, Replace leaves the text unchanged.
            F.WriteAllText(file, result.Best.Obj.Replace("o QuateRix relief", "o " + name));
            // make_mesh is handed only the file path, so the OBJ must be written before this call.
            // The comment records the residual to one decimal.
            made = ScanExport.MakeMesh(document, Request("make_mesh",
                ("file", file),
                ("category", category),
                ("comment", $"QuateRix ornament (relief, {result.Best.ResidualMm:0.0} mm off the scan){note}")));
        }
        else
        {
            // LOD defaults to "300". A missing mark is dropped by Request rather than sent empty.
            made = CategoryIds.MakeObject(uiApp, document,
                Request("make_object",
                    ("name", name),
                    ("parts", result.Best.Parts),
                    ("category", category),
                    ("lod", request.Get("lod") ?? "300"),
                    ("mark", request.Get("mark")),
                    ("description", $"QuateRix ornament ({result.Best.Kind}){note}")));
        }

        JsonWriter json = new JsonWriter().BeginObject((string)null);
        WriteResult(json, result);
        // The built command's reply text is embedded as raw JSON, not as a quoted string, so
        // "made" is an object in the answer.
        json.WriteValue("made", (object)new RawJson(made.Text))
            .WriteValue("ms", (object)stopwatch.ElapsedMilliseconds);
        Log.Write($"make_ornament: {name} as {result.Kind}, residual {result.Best.ResidualMm:0.00} mm, {stopwatch.ElapsedMilliseconds} ms");
        return ToolDispatcher.TextResponse(json.EndObject().ToString());
    }

    /// <summary>
    /// Builds the point list the core works on from a checked box, a sampling step derived from the
    /// cell size, and coordinates converted to millimetres.
    /// </summary>
    private static QuateRix.Core.Ornament.Result Analyze(Document document, PipeRequest request)
    {
        XYZ min, max;
        if (request.Has("minX"))
        {
            min = Units.ToPoint(request.Need("minX"), request.Need("minY"), request.Need("minZ"));
            max = Units.ToPoint(request.Need("maxX"), request.Need("maxY"), request.Need("maxZ"));
        }
        else
        {
            throw new System.ArgumentException("give the box round ONE detail: minX minY minZ maxX maxY maxZ (mm), from scan_section / model_view");
        }
        // A flat or inverted box on any axis is refused, for example minZ 500 with maxZ 500.
        if (max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z)
            throw new System.ArgumentException("the box max must be above its min");

        // Cell is clamped to 1–20 with 3 as the default. Points are collected at half the cell but
        // never below 1, so cell 3 samples at 1.5 and cell 1 at 1.
        double cell = System.Math.Max(1, System.Math.Min(20, request.Num("cell", 3)));
        List<XYZ> batch = SectionScanner.CollectPoints(document, min, max, System.Math.Max(1, cell / 2), 800000);

        // The points are flattened as x, y, z triples, so point i occupies indices 3i to 3i+2.
        List<double> cloud = new List<double>(batch.Count * 3);
        foreach (XYZ point in batch)
        {
            cloud.Add(Units.ToMillimetres(point.X));
            cloud.Add(Units.ToMillimetres(point.Y));
            cloud.Add(Units.ToMillimetres(point.Z));
        }
        // Kind defaults to "auto" and tolerance to 0, and the clamped cell is what the core
        // receives.
        return QuateRix.Core.Ornament.Analyze(cloud, request.Get("kind") ?? "auto", cell, request.Num("tolerance", 0));
    }

    /// <summary>
    /// Writes the best candidate's fields only when one exists, then the point counts, the density
    /// and every kind that was tried.
    /// </summary>
    private static void WriteResult(JsonWriter json, QuateRix.Core.Ornament.Result result)
    {
        json.WriteValue("kind", (object)result.Kind);
        if (result.Best is not null)
        {
            QuateRix.Core.Ornament.Candidate candidate = result.Best;
            json.WriteValue("residualMm", (object)System.Math.Round(candidate.ResidualMm, 2))
                .WriteValue("coveragePct", (object)System.Math.Round(candidate.CoveragePct))
                .WriteValue("lengthMm", (object)System.Math.Round(candidate.LengthMm))
                .WriteValue("sectionMm", (object)System.Math.Round(candidate.SectionMm))
                .WriteValue("profilePoints", (object)candidate.ProfilePoints)
                .WriteValue("estimated", (object)candidate.Estimated)
                .WriteValue("note", (object)candidate.Why);
            if (candidate.Parts != null)
                json.WriteValue("parts", (object)candidate.Parts);
        }
        json.WriteValue("pointsIn", (object)result.PointsIn)
            .WriteValue("pointsUsed", (object)result.PointsUsed)
            .WriteValue("noiseDropped", (object)result.PointsDropped)
            .WriteValue("cellMm", (object)result.CellMm)
            .WriteValue("toleranceMm", (object)result.TolMm)
            .WriteValue("densityPerDm2", (object)System.Math.Round(result.DensityPerDm2))
            .WriteValue("quality", (object)(result.DensityPerDm2 >= 400 ? "dense" :
                result.DensityPerDm2 >= 100 ? "fair" : "sparse: details under ~10 mm are lost"));
        json.BeginArray("tried");
        foreach (QuateRix.Core.Ornament.Candidate tried in result.Tried)
        {
            // Each tried kind carries its residual only when it fits and its reason only when it
            // does not; the other field is written as null.
            json.BeginObject((string)null).WriteValue("kind", (object)tried.Kind).WriteValue("fits", (object)tried.Valid)
                .WriteValue("residualMm", tried.Valid ? (object)System.Math.Round(tried.ResidualMm, 2) : null)
                .WriteValue("why", (object)(tried.Valid ? null : tried.Why))
                .EndObject();
        }
        json.EndArray();
        if (result.Advice != null)
            json.WriteValue("advice", (object)result.Advice);
    }

    /// <summary>Build one of our own requests from plain pairs, so the one
    /// implementation of make_object and make_mesh does the work.</summary>
    private static PipeRequest Request(string tool, params (string Key, string? Value)[] pairs)
    {
        // Pairs whose value is null, empty or whitespace are left out, so optional arguments such
        // as mark are absent from the forwarded request.
        PipeRequest pipeRequest = new PipeRequest { Tool = tool };
        foreach ((string Key, string Value) pair in pairs)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value))
                pipeRequest.Args[pair.Key] = pair.Value;
        }
        return pipeRequest;
    }
}
