// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

public enum PointCloudColorMode
{
	NoOverride = 0,
	FixedColor = 1,
	Elevation = 2,
	Intensity = 3,
	Normals = 4,
}
