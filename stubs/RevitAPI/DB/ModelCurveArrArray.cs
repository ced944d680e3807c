// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ModelCurveArrArray : IEnumerable<ModelCurveArray>
{
	readonly List<ModelCurveArray> items = new();

	public int Size => items.Count;
	public void Append(ModelCurveArray curves) => items.Add(curves);
	public ModelCurveArray get_Item(int index) => items[index];
	public IEnumerator<ModelCurveArray> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
