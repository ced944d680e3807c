// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum PrimitiveType
{
	TriangleList = 0,
	LineList = 1,
	PointList = 2
}
