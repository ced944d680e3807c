// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Categories by name (a category's subcategories); off Revit the categories have none.</summary>
public class CategoryNameMap : IEnumerable
{
	readonly List<Category> categories = new();

	public int Size => categories.Count;
	public bool IsEmpty => categories.Count == 0;
	public IEnumerator GetEnumerator() => categories.GetEnumerator();
}
