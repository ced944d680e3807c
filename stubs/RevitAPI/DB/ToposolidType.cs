// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ToposolidType : ElementType
{
	CompoundStructure structure;

	public ToposolidType() { }

	/// <summary>Off Revit: a Toposolid type in the document with the layers given.</summary>
	public ToposolidType(Document document, string name, CompoundStructure structure = null) : base(document)
	{
		Name = name;
		this.structure = structure?.Copy();
		Category = Category.GetCategory(document, BuiltInCategory.OST_Toposolid);
		FamilyName = "Toposolid";
	}

	public CompoundStructure GetCompoundStructure() => structure?.Copy();
}
