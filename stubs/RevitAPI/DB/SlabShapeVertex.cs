// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A point of a slab's shape: its position (Z is the height it was raised to).</summary>
public class SlabShapeVertex
{
	internal SlabShapeVertex(XYZ position) { Position = position; }

	public XYZ Position { get; internal set; }
}
