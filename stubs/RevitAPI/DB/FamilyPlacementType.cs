// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FamilyPlacementType
{
	OneLevelBased = 0,
	OneLevelBasedHosted = 1,
	TwoLevelsBased = 2,
	ViewBased = 3,
	WorkPlaneBased = 4,
	CurveBased = 5,
	CurveBasedDetail = 6,
	CurveDrivenStructural = 7,
	Adaptive = 8,
	Invalid = 9
}
