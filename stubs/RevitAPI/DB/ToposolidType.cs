// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ToposolidType : ElementType
{
	public ToposolidType() { }

	public ToposolidType(Document document, string name) : base(document)
	{
		Name = name;
		Category = Category.GetCategory(document, BuiltInCategory.OST_Toposolid);
		FamilyName = "Toposolid";
	}
}
