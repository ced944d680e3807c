// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>How a view shows a Revit link: by host view, by linked view, or custom.</summary>
public class RevitLinkGraphicsSettings
{
	public LinkVisibility LinkVisibilityType { get; set; } = LinkVisibility.ByHostView;
	public ElementId LinkedViewId { get; set; } = ElementId.InvalidElementId;
}
