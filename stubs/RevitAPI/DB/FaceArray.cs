// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class FaceArray : IEnumerable<Face>
{
	readonly List<Face> items;

	public FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
