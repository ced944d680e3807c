// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>A set of categories (the selection's, when Revit asks whether a command is available).</summary>
public class CategorySet : IEnumerable
{
	readonly List<Category> categories = new();

	public int Size => categories.Count;
	public bool IsEmpty => categories.Count == 0;
	public bool Insert(Category category) { if (categories.Contains(category)) return false; categories.Add(category); return true; }
	public bool Contains(Category category) => categories.Contains(category);
	public IEnumerator GetEnumerator() => categories.GetEnumerator();
}
