// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

public static class PointCloudFilterFactory
{
	public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new PointCloudFilter(planes);
	public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes, int exactPlaneCount) => new PointCloudFilter(planes);
}
