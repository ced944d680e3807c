// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

[Flags]
public enum VertexFormatBits
{
	Position = 1,
	PositionNormal = 3,
	PositionColored = 5,
	PositionNormalColored = 7
}
