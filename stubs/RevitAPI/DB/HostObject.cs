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

	/// <summary>Off Revit: a new boundary (its sketch was edited); the shape starts again from its corners.</summary>
	internal void SetBoundary(IList<XYZ> corners) { Corners = corners; shape = null; }
}
