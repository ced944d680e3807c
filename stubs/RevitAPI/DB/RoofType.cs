// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class RoofType : ElementType
{
	CompoundStructure structure;

	public RoofType() { }

	/// <summary>Off Revit: a roof type in the document with the layers given.</summary>
	public RoofType(Document document, string name, CompoundStructure structure = null) : base(document)
	{
		Name = name;
		this.structure = structure?.Copy();
		Category = Category.GetCategory(document, BuiltInCategory.OST_Roofs);
		FamilyName = "Basic Roof";
	}

	public CompoundStructure GetCompoundStructure() => structure?.Copy();
}
