// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Passes the elements whose geometry overlaps the given element's. Off Revit the overlap is
/// measured on the two boxes: they must share a volume, not only touch.
/// </summary>
public class ElementIntersectsElementFilter : ElementFilter
{
	const double Touch = 1.0 / 304.8;
	readonly Element element;

	public ElementIntersectsElementFilter(Element element) { this.element = element; }
	public ElementIntersectsElementFilter(Element element, bool inverted) : this(element) { Inverted = inverted; }

	protected override bool Passes(Element other)
	{
		BoundingBoxXYZ a = element.get_BoundingBox(null), b = other.get_BoundingBox(null);
		if (a == null || b == null || other.Id == element.Id) return false;
		return Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > Touch
			&& Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > Touch
			&& Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > Touch;
	}
}
