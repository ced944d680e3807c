// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Another model placed in this one: off Revit, the model and placement it is made with.</summary>
public class RevitLinkInstance : Element
{
	readonly Document linked;
	readonly Transform placement = Transform.Identity;

	public RevitLinkInstance() { }
	public RevitLinkInstance(Document document, Document linked, Transform placement) : base(document) { this.linked = linked; this.placement = placement; }

	public Document GetLinkDocument() => linked;
	public Transform GetTotalTransform() => new Transform(placement);
}
