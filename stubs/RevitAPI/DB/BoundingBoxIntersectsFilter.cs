// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Passes the elements whose box meets the outline.</summary>
public class BoundingBoxIntersectsFilter : ElementFilter
{
	readonly Outline outline;
	readonly double tolerance;

	public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
	public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
	public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
	public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) { this.outline = outline; this.tolerance = tolerance; Inverted = inverted; }

	protected override bool Passes(Element element)
	{
		BoundingBoxXYZ box = element.get_BoundingBox(null);
		return box != null && outline.Intersects(new Outline(box.Min, box.Max), tolerance);
	}
}
