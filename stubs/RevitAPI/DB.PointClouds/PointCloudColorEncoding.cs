// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

public enum PointCloudColorEncoding
{
	ARGB = 0,
	ABGR = 1,
}
