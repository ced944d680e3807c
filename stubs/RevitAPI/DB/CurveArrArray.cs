// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class CurveArrArray : IEnumerable<CurveArray>
{
	readonly List<CurveArray> items = new();

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public void Append(CurveArray curves) => items.Add(curves);
	public CurveArray this[int index] => items[index];
	public IEnumerator<CurveArray> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
