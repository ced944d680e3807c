// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class RevitLinkInstance : Element
{
	public RevitLinkInstance() { }

	public Document GetLinkDocument() => null;
	public Transform GetTotalTransform() => Transform.Identity;
}
