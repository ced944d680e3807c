// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class CurveArray : IEnumerable<Curve>
{
	readonly List<Curve> items = new();

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public void Append(Curve curve) => items.Add(curve);
	public Curve get_Item(int index) => items[index];
	public IEnumerator<Curve> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
