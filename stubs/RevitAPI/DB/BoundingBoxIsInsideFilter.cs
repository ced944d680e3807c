// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Passes the elements whose box lies inside the outline.</summary>
public class BoundingBoxIsInsideFilter : ElementFilter
{
	readonly Outline outline;

	public BoundingBoxIsInsideFilter(Outline outline) { this.outline = outline; }
	public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : this(outline) { Inverted = inverted; }

	protected override bool Passes(Element element)
	{
		BoundingBoxXYZ box = element.get_BoundingBox(null);
		return box != null && outline.Contains(box.Min, 0) && outline.Contains(box.Max, 0);
	}
}
