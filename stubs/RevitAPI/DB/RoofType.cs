// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class RoofType : ElementType
{
	public RoofType() { }

	public RoofType(Document document, string name) : base(document)
	{
		Name = name;
		Category = Category.GetCategory(document, BuiltInCategory.OST_Roofs);
		FamilyName = "Basic Roof";
	}
}
