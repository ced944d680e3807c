/*
 * Builds JSON reports about a Revit model other than the active one, answering a pipe request.
 * GenerateReport resolves the model through Open, which reuses a project document already open in
 * the session when its title or file name matches, and otherwise opens the file from disk. It then
 * dispatches on the request's mode: to Summary, to Elements, or to CoverageReport with both
 * documents. Summary collects model elements once and feeds that one list to every census section,
 * to CensusRuns and to UnionBox. Each report is built in a single JsonWriter whose Begin and End
 * calls must stay balanced, and the text is returned through ToolDispatcher.TextResponse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuateRix.Protocol;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Bridge;

/// <summary>
/// Everything Revit knows about a model that is <b>not the active one</b> - usually the scan the
/// architect is working from: the building as a census, its systems and its parts, element by
/// element, and the coverage work as data.
///
/// A document you did not open is opened with <see cref="DetachFromCentralOption"/> set to detach
/// and preserve worksets, and is never saved or changed. A model that is already open is used where
/// it is, without a second handle.
/// </summary>
internal static class ModelReports
{
    /// <summary>
    /// Parameter ids are cast from raw integers. Summary reads SystemParameter first and uses
    /// FallbackSystemParameter only when the first is missing or yields no string.
    /// </summary>
    private const BuiltInParameter PipeSizeParameter = (BuiltInParameter)(-1140225);
    private const BuiltInParameter SystemParameter = (BuiltInParameter)(-1140324);
    private const BuiltInParameter FallbackSystemParameter = (BuiltInParameter)(-1140325);

    /// <summary>
    /// reference_model: summary (default) - the census of a model; elements - the elements inside
    /// a box, each with its type and geometry; coverage - the coverage report for a category,
    /// checked against the active model.
    /// </summary>
    public static PipeResponse GenerateReport(UIApplication ui, Document active, PipeRequest request)
    {
        // The stopwatch starts before the model is resolved, so the "ms" figure in a summary also
        // covers any time spent opening the file.
        var timer = Stopwatch.StartNew();
        var model = Open(ui,
            request.Get("model")
                ?? throw new ArgumentException("'model' is required: the .rvt path, or the title of a model open in Revit"));
        // Rejecting the active model keeps the two documents that coverage receives distinct.
        if (model.Equals(active))
        {
            throw new ArgumentException("that is the active model: open the scan model as the active one and name the delivered model here");
        }

        // Mode is matched case-insensitively and is "summary" when absent. Only the summary
        // receives the timer, and coverage gets the optional category straight from the request,
        // null when it is not given.
        return (request.Get("mode") ?? "summary").ToLowerInvariant() switch
        {
            "summary" => Summary(model, timer),
            "elements" => Elements(model, request),
            "coverage" => CoverageReport.BuildCoverageReport(active, model, request, request.Get("category")),
            _ => throw new ArgumentException("mode: summary, elements or coverage"),
        };
    }

    private static Document Open(UIApplication ui, string source)
    {
        foreach (Document open in ui.Application.Documents)
        {
            // Family documents are skipped, so only project documents can match.
            if (open.IsFamilyDocument) continue;
            // Either the title or the file name without extension may match, and the first match
            // in collection order wins. For example, a source of "D:\scans\Hall.rvt" matches an
            // open document saved as Hall.rvt in any folder, and a bare "Hall" matches the same
            // way.
            if (string.Equals(open.Title, source, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(open.PathName), Path.GetFileNameWithoutExtension(source), StringComparison.OrdinalIgnoreCase))
            {
                return open;
            }
        }

        // This is reached only when no open document matched, so a title of a model that is not
        // open fails here unless it also happens to be an existing file path.
        if (!File.Exists(source))
        {
            throw new ArgumentException($"no model '{source}' is open and no such file");
        }

        Log.Write($"reference_model: opening {source}");
        // Nothing in this class closes the opened document, so a later request for the same file
        // finds it in the loop above instead of opening it again.
        var options = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets };
        return ui.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(source), options);
    }

    private static PipeResponse Summary(Document model, Stopwatch timer)
    {
        // BeginObject(null) starts an unnamed object: the root here and array items below. Named
        // Begin calls start properties, and each must be closed in order.
        var body = new JsonWriter()
            .BeginObject(null)
            .WriteValue("model", model.Title)
            .WriteValue("path", model.PathName)
            .WriteValue("workshared", model.IsWorkshared);

        // Keeps only instances in model categories that have a bounding box with no view given.
        // Elements with no category, annotation elements and elements without a box drop out, and
        // every census below is computed from this one list.
        var modelElements = new FilteredElementCollector(model).WhereElementIsNotElementType()
            .Where(e => e.Category != null)
            .Where(e => e.Category!.CategoryType == CategoryType.Model
                && e is not ElementType
                && e.get_BoundingBox(null) != null)
            .ToList();

        body.BeginArray("categories");
        // Categories are ranked by element count and cut to the top 40. OrderByDescending is
        // stable, so tied groups keep the order in which they were first met.
        foreach (var group in modelElements.GroupBy(e => e.Category!.Name).OrderByDescending(g => g.Count()).Take(40))
        {
            body.BeginObject(null).WriteValue("name", group.Key).WriteValue("count", group.Count()).EndObject();
        }

        body.EndArray();

        body.BeginArray("wallTypes");

        foreach (var group in modelElements.OfType<Wall>().GroupBy(w => w.WallType?.Name ?? "?")
                     .OrderByDescending(g => g.Count()).Take(30))
        {
            // The width reported for a type name is the first wall's width, written in the model's
            // internal units.
            body.BeginObject(null).WriteValue("type", group.Key)
                .WriteNumber("width", group.First().Width)
                .WriteValue("count", group.Count())
                .EndObject();
        }

        body.EndArray().BeginArray("floorTypes");
        foreach (var group in modelElements.OfType<Floor>().GroupBy(f => f.FloorType?.Name ?? "?")
                     .OrderByDescending(g => g.Count()).Take(30))
        {
            // Thickness is the type's compound structure width converted to millimetres and
            // rounded. A type with no compound structure reports 0.
            body.BeginObject(null)
                .WriteValue("type", group.Key)
                .WriteValue("thicknessMm", Math.Round(Units.ToMillimetres(group.First().FloorType?.GetCompoundStructure()?.GetWidth() ?? 0)))
                .WriteValue("count", group.Count())
                .EndObject();
        }

        body.EndArray();

        // Each census gets its own type lookup and size parameter. Pipes and ducts are chosen by
        // class, and the next two by comparing the category value from Units.CategoryOf with a
        // fixed number, with types resolved from the element's type id.
        CensusRuns(body, "pipes", modelElements.OfType<Pipe>(), e => (e as Pipe)?.PipeType?.Name,
            PipeSizeParameter);
        CensusRuns(body, "ducts", modelElements.OfType<Duct>(), e => (e as Duct)?.DuctType?.Name,
            BuiltInParameter.RBS_CALCULATED_SIZE);
        CensusRuns(body, "cableTrays", modelElements.Where(e => (int)Units.CategoryOf(e.Category) == -2008130),
            e => model.GetElement(e.GetTypeId())?.Name, BuiltInParameter.RBS_CALCULATED_SIZE);
        CensusRuns(body, "conduits", modelElements.Where(e => (int)Units.CategoryOf(e.Category) == -2008132), e => model.GetElement(e.GetTypeId())?.Name,
            BuiltInParameter.RBS_CALCULATED_SIZE);

        body.BeginArray("systems");
        // Every MEPCurve in the list is grouped by system name. A run with neither parameter set
        // falls into "?".
        foreach (var group in modelElements.Where(e => e is MEPCurve)
                     .GroupBy(e => e.get_Parameter(SystemParameter)?.AsString()
                         ?? e.get_Parameter(FallbackSystemParameter)?.AsString() ?? "?")
                     .OrderByDescending(g => g.Count()).Take(30))
        {
            body.BeginObject(null).WriteValue("system", group.Key).WriteValue("runs", group.Count()).EndObject();
        }

        body.EndArray().BeginArray("families");
        // The key joins category, family and type names, as in "Doors | FamilyName : TypeName".
        // When there is no symbol, the concatenation leaves those pieces empty.
        foreach (var group in modelElements.OfType<FamilyInstance>()
                     .GroupBy(f => f.Category!.Name + " | " + f.Symbol?.FamilyName + " : " + f.Symbol?.Name)
                     .OrderByDescending(g => g.Count()).Take(60))
        {
            body.BeginObject(null).WriteValue("family", group.Key).WriteValue("count", group.Count()).EndObject();
        }

        body.EndArray();

        body.BeginArray("filledParameters");
        foreach (var group in modelElements.GroupBy(e => e.Category!.Name)
                     .OrderByDescending(g => g.Count()).Take(12))
        {
            // Only the first 300 elements of each of the 12 largest categories are scanned, which
            // bounds the cost of walking every parameter.
            var sample = group.Take(300).ToList();
            var counts = new Dictionary<string, (int n, string example)>();
            foreach (var element in sample)
            {
                foreach (Parameter parameter in element.Parameters)
                {
                    if (parameter.Definition == null || !parameter.HasValue || parameter.StorageType != StorageType.String)
                    {
                        continue;
                    }

                    var value = parameter.AsString();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    var name = parameter.Definition.Name;
                    // Counts elements with a non-blank string value per parameter name and keeps
                    // the first such value as the example.
                    counts[name] = counts.TryGetValue(name, out var current) ? (current.n + 1, current.example) : (1, value);
                }
            }

            // A parameter must be filled in at least half the sample, using integer division. A
            // sample of 300 needs 150 hits and a sample of 5 needs 2, while a sample of 1 needs 0,
            // so any value it has passes.
            var filled = counts.Where(c => c.Value.n >= sample.Count / 2).OrderByDescending(c => c.Value.n).Take(15)
                .Select(c => $"{c.Key} = {c.Value.example}").ToList();
            body.BeginObject(null).WriteValue("category", group.Key).WriteValue("parameters", filled).EndObject();
        }

        body.EndArray();

        body.BeginArray("levels");
        // Levels are listed low to high, with elevations in internal units.
        foreach (var level in new FilteredElementCollector(model).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
        {
            body.BeginObject(null).WriteValue("name", level.Name).WriteNumber("elevation", level.Elevation).EndObject();
        }

        body.EndArray().WriteValue("grids",
            new FilteredElementCollector(model).OfClass(typeof(Grid)).Select(e => e.Name).ToList());

        // Templates are excluded here and listed separately below. Every view type is reported,
        // with up to 8 names each.
        var views = new FilteredElementCollector(model).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        body.BeginArray("views");

        foreach (var group in views.GroupBy(v => v.ViewType.ToString()).OrderByDescending(g => g.Count()))
        {
            body.BeginObject(null).WriteValue("type", group.Key).WriteValue("count", group.Count())
                .WriteValue("names", group.Select(v => v.Name).Take(8).ToList())
                .EndObject();
        }

        body.EndArray()
            .WriteValue("viewTemplates",
                new FilteredElementCollector(model).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate)
                    .Select(v => v.Name).Take(30).ToList())
            .WriteValue("sheets",
                new FilteredElementCollector(model).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Select(s => s.SheetNumber + " " + s.Name).Take(40).ToList());

        // Worksets are only written for workshared models, and only user worksets are included.
        if (model.IsWorkshared)
        {
            body.WriteValue("worksets",
                new FilteredWorksetCollector(model).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).ToList());
        }

        body.WriteValue("links",
                new FilteredElementCollector(model).OfClass(typeof(RevitLinkInstance)).Select(e => e.Name).ToList())
            .WriteValue("pointClouds",
                new FilteredElementCollector(model).OfClass(typeof(PointCloudInstance)).Select(e => e.Name).ToList());

        var information = model.ProjectInformation;
        if (information != null)
        {
            var fields = new List<string>();
            // Collects project information string parameters that have non-blank values, kept in
            // enumeration order and cut to 30.
            foreach (Parameter p in information.Parameters)
            {
                if (p.Definition != null && p.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(p.AsString()))
                {
                    fields.Add(p.Definition.Name + " = " + p.AsString());
                }
            }

            body.WriteValue("projectInformation", fields.Take(30).ToList());
        }

        // Every listed element already has a box, so the union is null only when the list is
        // empty, and then modelMin and modelMax are left out.
        var box = UnionBox(modelElements);
        if (box != null)
        {
            body.WritePoint("modelMin", box.Min).WritePoint("modelMax", box.Max);
        }

        body.WriteValue("ms", timer.ElapsedMilliseconds);
        return ToolDispatcher.TextResponse(body.EndObject().ToString());
    }

    /// <summary>
    /// A census of one part of the building: how many of each type and size.
    /// </summary>
    private static void CensusRuns(JsonWriter body, string name, IEnumerable<Element> elements,
        Func<Element, string?> typeOf, BuiltInParameter sizeParam)
    {
        // The input is materialized once because it is counted and grouped twice. Otherwise a lazy
        // query would be run three times.
        var pieces = elements.ToList();

        // Writes an object under the given name holding the total count, the top 15 types and the
        // top 20 sizes. Missing types or sizes group as "?".
        body.BeginObject(name).WriteValue("count", pieces.Count).BeginArray("types");
        foreach (var group in pieces.GroupBy(e => typeOf(e) ?? "?").OrderByDescending(g => g.Count()).Take(15))
        {
            body.BeginObject(null).WriteValue("type", group.Key).WriteValue("count", group.Count()).EndObject();
        }

        body.EndArray().BeginArray("sizes");
        // Sizes are the parameter's display strings, so their format follows the model's unit
        // settings rather than a fixed unit.
        foreach (var group in pieces.GroupBy(e => e.get_Parameter(sizeParam)?.AsValueString() ?? "?")
                     .OrderByDescending(g => g.Count()).Take(20))
        {
            body.BeginObject(null).WriteValue("size", group.Key).WriteValue("count", group.Count()).EndObject();
        }

        body.EndArray().EndObject();
    }

    /// <summary>
    /// Each coordinate is taken as a component-wise min and max over all boxes. For example,
    /// (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,4) give (0,-1,0)-(3,1,4). Elements without a box are
    /// skipped, and the result is null when none has one.
    /// </summary>
    private static BoundingBoxXYZ? UnionBox(IEnumerable<Element> elements)
    {
        BoundingBoxXYZ? box = null;
        foreach (var element in elements)
        {
            var b = element.get_BoundingBox(null);
            if (b == null) continue;
            box = box == null
                ? new BoundingBoxXYZ { Min = b.Min, Max = b.Max }
                : new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(box.Min.X, b.Min.X), Math.Min(box.Min.Y, b.Min.Y), Math.Min(box.Min.Z, b.Min.Z)),
                    Max = new XYZ(Math.Max(box.Max.X, b.Max.X), Math.Max(box.Max.Y, b.Max.Y), Math.Max(box.Max.Z, b.Max.Z)),
                };
        }

        return box;
    }

    private static PipeResponse Elements(Document model, PipeRequest request)
    {
        // All six coordinates are required through Need and are turned into corner points by
        // Units.ToPoint.
        var min = Units.ToPoint(request.Need("minX"), request.Need("minY"), request.Need("minZ"));
        var max = Units.ToPoint(request.Need("maxX"), request.Need("maxY"), request.Need("maxZ"));
        var category = request.Get("category");
        // The limit defaults to 150, and a fractional value is truncated.
        var limit = (int)request.Num("limit", 150);

        // The box test runs inside Revit, and IsScannable and the category name test run
        // afterwards in LINQ. Take comes last, so the limit counts only kept elements, in whatever
        // order the collector yields them.
        var found = new FilteredElementCollector(model).WhereElementIsNotElementType()
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(min, max)))
            .Where(CoverageReport.IsScannable)
            .Where(e => category == null || string.Equals(e.Category?.Name, category, StringComparison.OrdinalIgnoreCase))
            .Take(limit)
            .ToList();

        var body = new JsonWriter()
            .BeginObject(null).WriteValue("model", model.Title).WriteValue("count", found.Count).BeginArray("elements");

        foreach (var element in found)
        {
            var b = element.get_BoundingBox(null);
            body.BeginObject(null)
                .WriteValue("id", Units.ElementIdValue(element.Id))
                .WriteValue("category", element.Category?.Name)
                .WriteValue("type", model.GetElement(element.GetTypeId())?.Name ?? element.Name);

            if (element is FamilyInstance f) body.WriteValue("family", f.Symbol?.FamilyName);

            // Curve-based elements report their two endpoints only when the curve is bound. Other
            // elements give a single point when they have a LocationPoint, or no location at all.
            if (element.Location is LocationCurve curve && curve.Curve.IsBound)
            {
                body.WritePoint("start", curve.Curve.GetEndPoint(0)).WritePoint("end", curve.Curve.GetEndPoint(1));
            }
            else if (element.Location is LocationPoint point)
            {
                body.WritePoint("point", point.Point);
            }

            if (element is Wall wall) body.WriteNumber("width", wall.Width);

            if (element is MEPCurve mep)
            {
                // Only SystemParameter is read here, so a run that carries only the fallback
                // parameter writes a null system.
                body.WriteValue("size", mep.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)?.AsValueString())
                    .WriteValue("system", mep.get_Parameter(SystemParameter)?.AsString());
            }

            // Every element ends with its bounding box corners, written after the optional fields.
            body.WritePoint("min", b.Min).WritePoint("max", b.Max).EndObject();
        }

        return ToolDispatcher.TextResponse(body.EndArray().EndObject().ToString());
    }
}
