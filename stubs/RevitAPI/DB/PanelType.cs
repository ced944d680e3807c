// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A system panel type of curtain walls (glazed, solid, empty).</summary>
public class PanelType : ElementType
{
	public PanelType() { }
	public PanelType(Document document, string name) : base(document)
	{
		Name = name;
		FamilyName = "System Panel";
		Category = Category.GetCategory(document, BuiltInCategory.OST_CurtainWallPanels);
	}
}
