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
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
