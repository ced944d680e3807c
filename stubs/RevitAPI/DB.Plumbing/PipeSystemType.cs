// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public enum PipeSystemType
{
	UndefinedSystemType = 0,
	SupplyHydronic = 7,
	ReturnHydronic = 8,
	DomesticHotWater = 17,
	DomesticColdWater = 18,
	Sanitary = 19,
	Vent = 20,
	FireProtectWet = 23,
	OtherPipe = 26,
	Global = 30,
	Fitting = 31
}
