// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Categories by name (a category's subcategories, made by Categories.NewSubcategory).</summary>
public class CategoryNameMap : IEnumerable
{
	readonly List<Category> categories = new();

	public int Size => categories.Count;
	public bool IsEmpty => categories.Count == 0;
	public IEnumerator GetEnumerator() => categories.GetEnumerator();
	public bool Contains(string key) => categories.Any(c => c.Name == key);
	public Category get_Item(string key) => categories.FirstOrDefault(c => c.Name == key);
	internal void Insert(Category category) => categories.Add(category);
}
