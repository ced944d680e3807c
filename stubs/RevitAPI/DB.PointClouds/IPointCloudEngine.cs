// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>A maker of point cloud readers for the files of one engine identifier.</summary>
public interface IPointCloudEngine
{
	IPointCloudAccess CreatePointCloudAccess(string identifier);
	void Free();
}
