// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ReferenceArray : IEnumerable<Reference>
{
	readonly List<Reference> items = new();
	public int Size => items.Count;
	public void Append(Reference reference) => items.Add(reference);
	public void Add(Reference reference) => items.Add(reference);
	public Reference get_Item(int index) => items[index];
	public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
