// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class VertexPositionColored
{
	public VertexPositionColored(XYZ position, ColorWithTransparency color) { Position = position; Color = color; }

	public XYZ Position { get; }
	public ColorWithTransparency Color { get; }
	/// <summary>Three floats of position and one of packed colour.</summary>
	public static int GetSizeInFloats() => 4;
}
