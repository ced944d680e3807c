// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ModelCurveArray : IEnumerable<ModelCurve>
{
	readonly List<ModelCurve> items = new();

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public void Append(ModelCurve curve) => items.Add(curve);
	public ModelCurve get_Item(int index) => items[index];
	public IEnumerator<ModelCurve> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
