// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ElementSet : IEnumerable<Element>
{
	readonly List<Element> items = new();

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
	public bool Erase(Element element) => items.Remove(element);
	public bool Contains(Element element) => items.Contains(element);
	public void Clear() => items.Clear();
	public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
