// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>Hands a cloud's points into a buffer of CloudPoint, a part per call; 0 when done.</summary>
public interface IPointSetIterator
{
	int ReadPoints(IntPtr buffer, int bufferSize);
	void Free();
}
