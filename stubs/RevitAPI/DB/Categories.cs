// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Every category of the document (all the built-in ones).</summary>
public class Categories : IEnumerable<Category>
{
	readonly Document document;

	internal Categories(Document document) { this.document = document; }

	public int Size => All().Count();

	IEnumerable<Category> All() => Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Select(c => Category.GetCategory(document, c));
	public IEnumerator<Category> GetEnumerator() => All().GetEnumerator();

	/// <summary>A new subcategory of the category; its name must be new there.</summary>
	public Category NewSubcategory(Category parentCategory, string name)
	{
		if (parentCategory.SubCategories.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The subcategory '" + name + "' already exists.");
		Category subcategory = new Category(parentCategory, name);
		parentCategory.SubCategories.Insert(subcategory);
		return subcategory;
	}
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
