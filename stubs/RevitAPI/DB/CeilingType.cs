// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class CeilingType : ElementType
{
	public CeilingType() { }
	public CeilingType(Document document) : base(document) { Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings); }
}
