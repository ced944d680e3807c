// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ViewFamilyType : ElementType
{
	public ViewFamilyType() { }
	public ViewFamilyType(Document document, ViewFamily family) : base(document) { ViewFamily = family; Name = family.ToString(); }

	public ViewFamily ViewFamily { get; private set; }
}
