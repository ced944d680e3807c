// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class DetailCurveArray : IEnumerable<DetailCurve>
{
	readonly List<DetailCurve> items = new();
	public int Size => items.Count;
	public void Append(DetailCurve curve) => items.Add(curve);
	public DetailCurve get_Item(int index) => items[index];
	public IEnumerator<DetailCurve> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
