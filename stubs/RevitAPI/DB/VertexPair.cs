// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Which vertex of a blend's top profile joins which of its bottom one.</summary>
public class VertexPair
{
	public VertexPair(int top, int bottom) { Top = top; Bottom = bottom; }

	public int Top { get; }
	public int Bottom { get; }
}
