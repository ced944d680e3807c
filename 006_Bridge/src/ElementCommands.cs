/*
 * Serves pipe requests that change a Revit model. Each public method reads named arguments from a
 * PipeRequest, works inside one named transaction, builds a JSON reply with JsonWriter, writes a
 * log line and returns the text through ToolDispatcher. DeleteElements and SetParameter share
 * ParseElementIds and Describe. ScanLevels gets its region from ResolveScanBox, pulls points
 * through SectionScanner and finds horizontal surfaces from a height histogram; its heights can
 * then be passed to MakeLevels.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Core;
using QuateRix.Protocol;
using TormeTia.Core;

namespace Bridge;

static class ElementCommands
{
	/// <summary>
	/// Deletes the given elements. Those that are not there, or may not be deleted, are skipped and
	/// reported instead of failing the batch.
	/// </summary>
	public static PipeResponse DeleteElements(Document doc, PipeRequest req)
	{
		// Duplicate ids are dropped here, and a missing or non-numeric id throws before the model
		// is touched.
		List<long> ids = ParseElementIds(req.Get("ids") ?? throw new ArgumentException("'ids' is required"));
		// The writer opens with the "refused" array, so refusals come first in the reply; after
		// EndArray the same object takes the deleted names and counts.
		JsonWriter refused = new JsonWriter().BeginObject(null).BeginArray("refused");
		List<ElementId> doomed = new();
		foreach (long number in ids)
		{
			Element? element = doc.GetElement(Units.ToElementId(number));
			string? why = element == null ? "no such element" : WhyNot(element);
			if (why != null) { refused.BeginObject(null).WriteValue("id", (object)number).WriteValue("why", (object)why).EndObject(); continue; }
			doomed.Add(element!.Id);
		}
		refused.EndArray();
		int goneAlso = 0;
		// Names are read before Delete, because once the elements are gone GetElement can no
		// longer describe them.
		IList<string> names = doomed.Select(x => Describe(doc.GetElement(x))).ToList();
		if (doomed.Count > 0)
		{
			using Transaction tx = new(doc, "QuateRix delete");
			tx.Start();
			// Delete returns every element it removed, dependents included, so one wall holding a
			// door gives a count of at least 2.
			goneAlso = doc.Delete(doomed).Count;
			// If Commit fails, the exception is raised inside the using block, and disposing the
			// transaction there rolls the delete back.
			if (tx.Commit() != TransactionStatus.Committed)
				throw new InvalidOperationException("Revit refused the delete.");
		}
		Log.Write($"delete_elements: {string.Join("; ", names)} -> {goneAlso} element(s) gone");
		refused.WriteValue("deleted", (object)names).WriteValue("elementsGone", (object)goneAlso)
			.WriteValue("note", (object)"elementsGone counts the elements that went with them (sketches, hosted elements, tags)");
		// The undo hint is added only when a transaction actually ran.
		if (doomed.Count > 0) refused.WriteValue("undo", (object)"Revit Undo: 'QuateRix delete'");
		return ToolDispatcher.TextResponse(refused.EndObject().ToString());
	}

	/// <summary>Why Revit is not given this element to delete, or null when it may be.</summary>
	static string? WhyNot(Element element)
	{
		// The checks run in order and the first match gives the reason. An empty level passes the
		// Level test, and an element with no category is refused at the end.
		if (element is PointCloudInstance) return "a point cloud (the scan) is never deleted";
		if (element is View) return "views are not deleted by QuateRix";
		if (element is ElementType) return "types are not deleted by QuateRix";
		if (element is RevitLinkInstance || element is ImportInstance) return "links and imports are not deleted by QuateRix";
		// ElementLevelFilter counts the elements tied to this level; any count above zero blocks
		// the delete.
		if (element is Level level
			&& new FilteredElementCollector(element.Document).WherePasses(new ElementLevelFilter(level.Id)).GetElementCount() > 0)
			return "this level hosts elements: delete or move them first";
		if (element.Category == null) return "not a model element";
		return null;
	}

	/// <summary>
	/// Falls back to the CLR type name when there is no category, giving text such as "Walls 12345
	/// 'Basic Wall'".
	/// </summary>
	static string Describe(Element element) => $"{element.Category?.Name ?? element.GetType().Name} {Units.ElementIdValue(element.Id)} '{element.Name}'";

	/// <summary>
	/// Sets a parameter by the name Revit shows. Lengths go in millimetres, angles in degrees, other
	/// numbers in Revit internal units; whole numbers also take yes/no and true/false. With "type"
	/// set, the parameter of the element's type is set instead.
	/// </summary>
	public static PipeResponse SetParameter(Document doc, PipeRequest req)
	{
		List<long> ids = ParseElementIds(req.Get("ids") ?? throw new ArgumentException("'ids' is required"));
		string name = req.Get("name") ?? throw new ArgumentException("'name' is required (the parameter as Revit shows it)");
		// A missing value becomes the empty string, which clears a text parameter but fails every
		// numeric parse.
		string value = req.Get("value") ?? "";
		bool typeParameter = req.Flag("type", false);
		JsonWriter results = new JsonWriter().BeginObject(null).BeginArray("results");
		using (Transaction tx = new(doc, "QuateRix set parameter"))
		{
			tx.Start();
			foreach (long number in ids)
			{
				Element? element = doc.GetElement(Units.ToElementId(number));
				// With "type" set, the element is swapped for its type. An element without a type
				// has no type element, so it reports "no such element".
				if (typeParameter && element != null) element = doc.GetElement(element.GetTypeId());
				Parameter? parameter = element?.LookupParameter(name);
				results.BeginObject(null).WriteValue("id", (object)number);
				if (element == null) results.WriteValue("result", (object)"no such element");
				else if (parameter == null) results.WriteValue("result", (object)("no parameter '" + name + "' on " + Describe(element)));
				else if (parameter.IsReadOnly) results.WriteValue("result", (object)"read-only");
				else
				{
					// Apply reports failure as text instead of throwing. The values that did parse
					// are still committed with the rest.
					string outcome = Apply(parameter, value);
					results.WriteValue("result", (object)outcome);
				}
				results.EndObject();
			}
			tx.Commit();
		}
		Log.Write($"set_parameter: '{name}' = '{value}' on {ids.Count} element(s){(typeParameter ? " (types)" : "")}");
		return ToolDispatcher.TextResponse(results.EndArray().WriteValue("undo", (object)"Revit Undo: 'QuateRix set parameter'").EndObject().ToString());
	}

	static string Apply(Parameter parameter, string value)
	{
		switch (parameter.StorageType)
		{
			case StorageType.String:
				parameter.Set(value);
				return "set";
			case StorageType.Integer:
				// Yes/true become 1 and no/false become 0, ignoring case; any other text must
				// parse as a whole number.
				if (value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase)) value = "1";
				if (value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)) value = "0";
				return int.TryParse(value, out int whole) && parameter.Set(whole) ? "set" : "not a whole number";
			case StorageType.ElementId:
				// An ElementId parameter takes the raw numeric id of the target element.
				return long.TryParse(value, out long id) && parameter.Set(Units.ToElementId(id)) ? "set" : "not an element id";
			case StorageType.Double:
				// The invariant culture means the decimal mark must be a period: "2.5" parses,
				// while "2,5" does not.
				if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return "not a number";
				ForgeTypeId dataType = parameter.Definition.GetDataType();
				// Only Length and Angle are converted: millimetres to feet, and degrees to
				// radians, so 90 becomes about 1.5708. Any other spec is stored as given.
				if (dataType == SpecTypeId.Length) real = Units.ToFeet(real);
				else if (dataType == SpecTypeId.Angle) real = real * System.Math.PI / 180.0;
				return parameter.Set(real) ? (dataType == SpecTypeId.Length ? "set (mm)" : dataType == SpecTypeId.Angle ? "set (degrees)" : "set (Revit internal units)") : "refused";
			default:
				return "this parameter holds no value";
		}
	}

	/// <summary>
	/// Finds every big horizontal surface in the scan: its height, its footprint and whether it was
	/// scanned from above, from below or from both sides.
	/// </summary>
	public static PipeResponse ScanLevels(Document doc, PipeRequest req)
	{
		Stopwatch clock = Stopwatch.StartNew();
		(XYZ min, XYZ max) = ResolveScanBox(doc, req);
		// Sampling spacing is held at 5 or more, with a default of 25, and at most 1,500,000
		// points are requested.
		var points = SectionScanner.CollectPoints(doc, min, max, System.Math.Max(5.0, req.Num("spacing", 25)), 1500000);
		if (points.Count < 1000) throw new InvalidOperationException("too few scan points in the region (" + points.Count + ")");
		// The bins are 10 mm apart. A 3000 mm height range gives 300 + 1 bins, so the highest
		// point lands in the last one.
		double zMin = points.Min(p => p.Z), binSize = Units.ToFeet(10);
		int bins = (int)((points.Max(p => p.Z) - zMin) / binSize) + 1;
		double[] histogram = new double[bins], smoothed = new double[bins];
		foreach (XYZ point in points) histogram[(int)((point.Z - zMin) / binSize)]++;
		// Each bin is smoothed with weights 0.25, 0.5 and 0.25. At the ends a missing neighbour
		// simply adds nothing.
		for (int i = 0; i < bins; i++)
			for (int offset = -1; offset <= 1; offset++)
				if (i + offset >= 0 && i + offset < bins) smoothed[i] += histogram[i + offset] * (offset == 0 ? 0.5 : 0.25);
		// "minShare" is a percentage, 1 by default. With 200,000 points a peak needs a smoothed
		// count of at least 2000.
		double threshold = req.Num("minShare", 1) / 100 * points.Count;
		JsonWriter result = new JsonWriter().BeginObject(null).WriteValue("points", (object)points.Count).BeginArray("surfaces");
		int count = 0;
		// The first and last bins are skipped because the peak test needs both neighbours.
		for (int i = 1; i < bins - 1; i++)
		{
			double density = smoothed[i];
			if (density < threshold || density < smoothed[i - 1] || density < smoothed[i + 1]) continue;
			bool isPeak = true;
			// A peak must be the highest within 15 bins (150 mm) each way. Equal values do not
			// disqualify, so a tie keeps both bins.
			for (int j = System.Math.Max(0, i - 15); j <= System.Math.Min(bins - 1, i + 15); j++)
				if (smoothed[j] > density) isPeak = false;
			if (!isPeak) continue;
			double z = zMin + (i + 0.5) * binSize;
			var around = points.Where(p => System.Math.Abs(p.Z - z) <= Units.ToFeet(15)).ToList();
			// The bin centre is refined to the median height of the points within 15 mm of it.
			double surface = around.Select(p => p.Z).OrderBy(v => v).ElementAt(around.Count / 2);
			var cells = new HashSet<long>();
			// The footprint is a set of 200 mm grid cells, keyed as column * 1000003 + row. Each
			// cell counts 0.04 m², so 250 cells report an area of 10.0.
			foreach (XYZ point in around) cells.Add((long)System.Math.Floor(point.X / Units.ToFeet(200)) * 1000003 + (long)System.Math.Floor(point.Y / Units.ToFeet(200)));
			int above = 0, below = 0;
			foreach (XYZ point in points)
			{
				// Only points 100 to 1500 mm from the surface, lying over its footprint cells,
				// vote on which side it was scanned from.
				if (System.Math.Abs(point.Z - surface) < Units.ToFeet(100) || System.Math.Abs(point.Z - surface) > Units.ToFeet(1500)) continue;
				if (!cells.Contains((long)System.Math.Floor(point.X / Units.ToFeet(200)) * 1000003 + (long)System.Math.Floor(point.Y / Units.ToFeet(200)))) continue;
				if (point.Z > surface) above++; else below++;
			}
			// One side must have more than twice the other. For example, 300 above and 100 below
			// reads as a floor top, while 150 above and 100 below reads as both sides.
			string kind = above > below * 2 ? "floor or slab top (scanned from above)"
				: below > above * 2 ? "ceiling or underside (scanned from below)"
				: "both sides scanned (thin slab, landing, table...)";
			result.BeginObject(null).WriteNumber("z", surface).WriteValue("points", (object)around.Count)
				.WriteValue("areaM2", (object)System.Math.Round(cells.Count * 0.04, 1)).WriteValue("kind", (object)kind).EndObject();
			count++;
		}
		result.EndArray().WriteValue("note", (object)"big floor areas are the levels; a ceiling 2.4-4 m above a floor is that storey's ceiling. Check on an elevation scan_section before make_level.")
			.WriteValue("ms", (object)clock.ElapsedMilliseconds);
		Log.Write($"scan_levels: {points.Count} points, {count} surfaces, {clock.ElapsedMilliseconds} ms");
		return ToolDispatcher.TextResponse(result.EndObject().ToString());
	}

	/// <summary>
	/// Makes levels from 'elevation name' lines (mm), each with a floor plan unless "plans" is off.
	/// A level within 5 mm of an existing one is kept instead of made again.
	/// </summary>
	public static PipeResponse MakeLevels(Document doc, PipeRequest req)
	{
		JsonWriter result = new JsonWriter().BeginObject(null).BeginArray("levels");
		// Entries may be split by newlines or semicolons, and empty entries are dropped.
		string[] lines = (req.Get("levels") ?? throw new ArgumentException("'levels' is required"))
			.Split(new[] { '\n', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
		bool plans = req.Flag("plans", true);
		// This takes the first floor-plan view type; when there is none, levels are still made but
		// get no plan.
		ViewFamilyType? planFamily = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
		using (Transaction tx = new(doc, "QuateRix levels"))
		{
			tx.Start();
			foreach (string asked in lines)
			{
				// The text is split into at most two parts so the name may contain spaces, e.g.
				// "3200 Level 02" gives "3200" and "Level 02".
				string[] parts = asked.Trim().Split(new[] { ' ', '\t' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
				// A bad line throws before Commit, so the whole batch is rolled back, including
				// levels made from earlier lines.
				if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
					throw new ArgumentException($"level '{asked.Trim()}': use 'elevation name', e.g. '3200 Level 02'");
				string name = parts[1].Trim();
				// The search runs again for each line, so a level made earlier in the same batch
				// also counts as existing.
				Level? existing = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault(l => System.Math.Abs(l.Elevation - Units.ToFeet(height)) < Units.ToFeet(5));
				if (existing != null) { result.BeginObject(null).WriteValue("name", (object)existing.Name).WriteValue("id", (object)Units.ElementIdValue(existing.Id)).WriteNumber("elevation", existing.Elevation).WriteValue("result", (object)"already there (within 5 mm): kept").EndObject(); continue; }
				Level made = Level.Create(doc, Units.ToFeet(height));
				// If the name is refused, the level keeps the name Revit gave it, and that name is
				// reported.
				try { made.Name = name; } catch { name = made.Name; }
				result.BeginObject(null).WriteValue("name", (object)made.Name).WriteValue("id", (object)Units.ElementIdValue(made.Id)).WriteValue("elevation", (object)height).WriteValue("result", (object)"made");
				// The plan takes the level's name when Revit allows it. A rename failure is
				// ignored.
				if (plans && planFamily != null) { ViewPlan plan = ViewPlan.Create(doc, planFamily.Id, made.Id); try { plan.Name = made.Name; } catch { } result.WriteValue("floorPlan", (object)Units.ElementIdValue(plan.Id)); }
				result.EndObject();
			}
			tx.Commit();
		}
		Log.Write("make_level: " + string.Join("; ", lines));
		return ToolDispatcher.TextResponse(result.EndArray().WriteValue("undo", (object)"Revit Undo: 'QuateRix levels'").EndObject().ToString());
	}

	/// <summary>
	/// Makes grid lines from 'name x1 y1 x2 y2' lines (mm). A grid whose name is taken keeps the name
	/// Revit gives it.
	/// </summary>
	public static PipeResponse MakeGrids(Document doc, PipeRequest req)
	{
		JsonWriter result = new JsonWriter().BeginObject(null).BeginArray("grids");
		string[] lines = (req.Get("grids") ?? throw new ArgumentException("'grids' is required"))
			.Split(new[] { '\n', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
		using (Transaction tx = new(doc, "QuateRix grids"))
		{
			tx.Start();
			foreach (string asked in lines)
			{
				// Every whitespace-separated token counts here, so a grid name cannot contain
				// spaces, and the line must have exactly five tokens.
				string[] parts = asked.Trim().Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
				// A coordinate that does not parse becomes NaN, which the next check rejects.
				double[] at = parts.Skip(1).Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
				if (parts.Length != 5 || at.Any(double.IsNaN)) throw new ArgumentException($"grid '{asked.Trim()}': use 'name x1 y1 x2 y2' (mm)");
				XYZ from = Units.ToPoint(at[0], at[1], 0), to = Units.ToPoint(at[2], at[3], 0);
				// The grid must be at least 500 mm long, measured in the plan at Z = 0.
				if (from.DistanceTo(to) < Units.ToFeet(500)) throw new ArgumentException($"grid {parts[0]} is shorter than 500 mm");
				Grid grid = Grid.Create(doc, Line.CreateBound(from, to));
				string outcome = "made";
				// A taken name leaves Revit's own name in place, and the outcome says so.
				try { grid.Name = parts[0]; } catch { outcome = $"made, named {grid.Name} ('{parts[0]}' is taken)"; }
				result.BeginObject(null).WriteValue("name", (object)grid.Name).WriteValue("id", (object)Units.ElementIdValue(grid.Id)).WriteValue("result", (object)outcome).EndObject();
			}
			tx.Commit();
		}
		Log.Write("make_grid: " + string.Join("; ", lines));
		return ToolDispatcher.TextResponse(result.EndArray().WriteValue("undo", (object)"Revit Undo: 'QuateRix grids'").EndObject().ToString());
	}

	/// <summary>
	/// Ids may be split by commas, spaces, semicolons or newlines. Distinct keeps the first-seen
	/// order, so "1, 2;2" gives [1, 2], and an empty string gives an empty list.
	/// </summary>
	internal static List<long> ParseElementIds(string raw) =>
		raw.Split(new[] { ',', ' ', ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
			.Select(x => long.TryParse(x, out long id) ? id : throw new ArgumentException("'" + x + "' is not an element id"))
			.Distinct().ToList();

	/// <summary>
	/// The box every scan command works in: the given bounds (mm), or the section box of the active
	/// view when it has one, or the whole scan.
	/// </summary>
	internal static (XYZ Min, XYZ Max) ResolveScanBox(Document doc, PipeRequest req)
	{
		// The presence of "minX" alone selects the explicit box, which then reads all six bounds.
		if (req.Has("minX"))
			return (Units.ToPoint(req.Need("minX"), req.Need("minY"), req.Need("minZ")), Units.ToPoint(req.Need("maxX"), req.Need("maxY"), req.Need("maxZ")));
		// The section box may be rotated, so all eight corners go through its transform and their
		// axis-aligned extent is returned.
		if (new UIDocument(doc).ActiveView is View3D view && view.IsSectionBoxActive)
		{
			BoundingBoxXYZ box = view.GetSectionBox();
			var corners = new List<XYZ>();
			foreach (double x in new[] { box.Min.X, box.Max.X })
				foreach (double y in new[] { box.Min.Y, box.Max.Y })
					foreach (double z in new[] { box.Min.Z, box.Max.Z })
						corners.Add(box.Transform.OfPoint(new XYZ(x, y, z)));
			return (new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
				new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
		}
		// Without a section box, the bounding boxes of every point cloud instance are merged,
		// skipping any that has none.
		BoundingBoxXYZ? total = null;
		foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)))
		{
			BoundingBoxXYZ? box = element.get_BoundingBox(null);
			if (box == null) continue;
			total = total == null
				? box
				: new BoundingBoxXYZ { Min = new XYZ(System.Math.Min(total.Min.X, box.Min.X), System.Math.Min(total.Min.Y, box.Min.Y), System.Math.Min(total.Min.Z, box.Min.Z)),
					Max = new XYZ(System.Math.Max(total.Max.X, box.Max.X), System.Math.Max(total.Max.Y, box.Max.Y), System.Math.Max(total.Max.Z, box.Max.Z)) };
		}
		return total == null
			? throw new ArgumentException("give the box (minX..maxZ, mm): the model has no point cloud and no section box")
			: (total.Min, total.Max);
	}
}
