// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB.PointClouds;

public class PointCollection : IEnumerable<CloudPoint>, IDisposable
{
	readonly List<CloudPoint> points;

	internal PointCollection(List<CloudPoint> points) { this.points = points; }

	public int Count => points.Count;
	public IEnumerator<CloudPoint> GetEnumerator() => points.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public void Dispose() { }
}
