// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>One planar polygon of a tessellated shape.</summary>
public class TessellatedFace
{
	public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
	{
		Vertices = outerLoopVertices.ToList();
		MaterialId = materialId;
	}

	public IList<XYZ> Vertices { get; }
	public ElementId MaterialId { get; }
}
