// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A picked element, and the point on it where it was picked.</summary>
public class Reference
{
	public Reference(Element element) { ElementId = element.Id; }

	public ElementId ElementId { get; }
	/// <summary>Off Revit: the face or edge the reference points at, where it points at one.</summary>
	internal GeometryObject GeometryObject { get; init; }
	public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
	public XYZ GlobalPoint { get; set; }

	/// <summary>Off Revit: the face this reference names, when it names one.</summary>
	internal Face Face { get; init; }
}
