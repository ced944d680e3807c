// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A line of a curtain grid: across the wall at a height (a U line) or up it at a distance along it (a V line).</summary>
public class CurtainGridLine : Element
{
	public CurtainGridLine() { }

	public Wall Host { get; internal set; }
	public bool IsUGridLine { get; internal set; }
	public Curve FullCurve { get; internal set; }

	/// <summary>The pieces of the line between the lines of the other direction that cross it.</summary>
	public CurveArray AllSegmentCurves
	{
		get
		{
			XYZ a = FullCurve.GetEndPoint(0), b = FullCurve.GetEndPoint(1), along = (b - a).Normalize();
			List<double> cuts = new CurtainGrid(Host).Lines(!IsUGridLine).Select(l => (l.FullCurve.GetEndPoint(0) - a).DotProduct(along))
				.Where(t => t > 1e-6 && t < a.DistanceTo(b) - 1e-6).OrderBy(t => t).ToList();
			cuts.Insert(0, 0);
			cuts.Add(a.DistanceTo(b));
			CurveArray segments = new CurveArray();
			for (int i = 0; i + 1 < cuts.Count; i++) segments.Append(Line.CreateBound(a + along * cuts[i], a + along * cuts[i + 1]));
			return segments;
		}
	}

	/// <summary>Mullions of the type on the segment, or on every segment of the line; a segment that has one keeps it.</summary>
	public ElementSet AddMullions(Curve curve, MullionType mullionType, bool oneSegmentOnly)
	{
		ElementSet made = new ElementSet();
		List<Mullion> existing = Document.AllElements.OfType<Mullion>().Where(m => m.Host == Host).ToList();
		foreach (Curve segment in oneSegmentOnly ? new[] { curve } : AllSegmentCurves.ToArray())
		{
			XYZ middle = (segment.GetEndPoint(0) + segment.GetEndPoint(1)) / 2;
			if (existing.Any(m => m.LocationCurve != null && ((m.LocationCurve.GetEndPoint(0) + m.LocationCurve.GetEndPoint(1)) / 2).IsAlmostEqualTo(middle))) continue;
			Mullion mullion = Document.AddElement(new Mullion { Host = Host, Location = new LocationCurve(segment) });
			mullion.ChangeTypeId(mullionType.Id);
			mullion.Category = Category.GetCategory(Document, BuiltInCategory.OST_CurtainWallMullions);
			made.Insert(mullion);
		}
		return made;
	}

	public override bool DependsOn(ElementId id) => base.DependsOn(id) || Host?.Id == id;
}
