// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An element that hosts others (floors, roofs, Toposolids): its shape editor works on its boundary's corners.</summary>
public class HostObject : Element
{
	SlabShapeEditor shape;

	public HostObject() { }

	/// <summary>Off Revit: the corners the element's shape editor starts from (its boundary).</summary>
	protected IList<XYZ> Corners { get; set; } = new List<XYZ>();

	public SlabShapeEditor GetSlabShapeEditor() => shape ??= new SlabShapeEditor(Corners);

	/// <summary>Off Revit: the box of its body; without one (no type thickness), the box of its corners at the height of its flat top (its level plus its height offset).</summary>
	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		if (get_Geometry(null)?.GetBoundingBox() is BoundingBoxXYZ body) return body;
		if (Corners.Count == 0) return null;
		Parameter offset = get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM) ?? get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
		double top = ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + (offset?.AsDouble() ?? 0);
		return new BoundingBoxXYZ { Min = new XYZ(Corners.Min(c => c.X), Corners.Min(c => c.Y), top), Max = new XYZ(Corners.Max(c => c.X), Corners.Max(c => c.Y), top) };
	}

	/// <summary>Off Revit: a new boundary (its sketch was edited); the shape starts again from its corners.</summary>
	internal void SetBoundary(IList<XYZ> corners) { Corners = corners; shape = null; }
}
