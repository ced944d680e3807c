// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>In which views and detail levels a family's element shows.</summary>
public class FamilyElementVisibility
{
	public FamilyElementVisibility(FamilyElementVisibilityType type) { VisibilityType = type; }

	public FamilyElementVisibilityType VisibilityType { get; }
	public bool IsShownInCoarse { get; set; } = true;
	public bool IsShownInMedium { get; set; } = true;
	public bool IsShownInFine { get; set; } = true;
	public bool IsShownInPlanRCPCut { get; set; } = true;
	public bool IsShownInFrontBack { get; set; } = true;
	public bool IsShownInLeftRight { get; set; } = true;
	public bool IsShownInTopBottom { get; set; } = true;
}
