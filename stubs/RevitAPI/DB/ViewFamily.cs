// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ViewFamily
{
	Invalid = 0,
	ThreeDimensional = 102,
	Walkthrough = 103,
	ImageView = 104,
	Schedule = 105,
	CostReport = 106,
	LoadsReport = 107,
	PressureLossReport = 108,
	Legend = 109,
	PanelSchedule = 110,
	GraphicalColumnSchedule = 111,
	StructuralPlan = 112,
	Elevation = 113,
	Section = 114,
	Detail = 115,
	FloorPlan = 116,
	CeilingPlan = 117,
	AreaPlan = 118,
	Drafting = 119,
	Sheet = 120
}
