// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>One point cloud as its engine serves it.</summary>
public interface IPointCloudAccess
{
	string GetName();
	PointCloudColorEncoding GetColorEncoding();
	Outline GetExtent();
	XYZ GetOffset();
	double GetUnitsToFeetConversionFactor();
	IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId);
	IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId);
	int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize);
	void Free();
}
