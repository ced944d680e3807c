// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class IntersectionResultArray : IEnumerable<IntersectionResult>
{
	readonly List<IntersectionResult> items = new();

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public IntersectionResult this[int index] => items[index];
	public void Append(IntersectionResult item) => items.Add(item);
	public IEnumerator<IntersectionResult> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
