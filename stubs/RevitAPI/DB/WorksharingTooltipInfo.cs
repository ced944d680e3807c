// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Who made, owns and last changed an element of a work-shared model.</summary>
public class WorksharingTooltipInfo
{
	public string Creator { get; internal set; } = "";
	public string Owner { get; internal set; } = "";
	public string LastChangedBy { get; internal set; } = "";
}
