// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// The shape points of a floor, roof or toposolid: added points and corners raised or lowered from
/// the flat surface. Off Revit the points are kept as given; the corners are whatever the owner adds.
/// </summary>
public class SlabShapeEditor
{
	readonly List<SlabShapeVertex> vertices = new();
	readonly List<XYZ> corners;

	public SlabShapeEditor(IEnumerable<XYZ> corners) { this.corners = corners?.ToList() ?? new List<XYZ>(); ResetSlabShape(); }

	public bool IsEnabled { get; private set; }
	public IList<SlabShapeVertex> SlabShapeVertices => vertices.ToList();

	public void Enable() => IsEnabled = true;

	/// <summary>Back to the flat surface: only the corners, at offset zero.</summary>
	public void ResetSlabShape()
	{
		vertices.Clear();
		vertices.AddRange(corners.Select(c => new SlabShapeVertex(new XYZ(c.X, c.Y, 0))));
		IsEnabled = false;
	}

	/// <summary>Adds points (their Z is the height above the surface); returns the vertices made.</summary>
	public IList<SlabShapeVertex> AddPoints(IList<XYZ> points)
	{
		IsEnabled = true;
		List<SlabShapeVertex> added = points.Select(p => new SlabShapeVertex(p)).ToList();
		vertices.AddRange(added);
		return added;
	}

	/// <summary>Sets a vertex's height above the flat surface.</summary>
	public void ModifySubElement(SlabShapeVertex vertex, double offset)
	{
		if (!vertices.Contains(vertex)) throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex is not one of this shape's.");
		IsEnabled = true;
		vertex.Position = new XYZ(vertex.Position.X, vertex.Position.Y, offset);
	}
}
