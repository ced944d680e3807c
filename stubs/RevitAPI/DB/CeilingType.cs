// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class CeilingType : ElementType
{
	CompoundStructure structure;

	public CeilingType() { }
	/// <summary>Off Revit: a ceiling type in the document with the layers given.</summary>
	public CeilingType(Document document, CompoundStructure structure = null) : base(document) { Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings); this.structure = structure?.Copy(); }

	public CompoundStructure GetCompoundStructure() => structure?.Copy();
}
