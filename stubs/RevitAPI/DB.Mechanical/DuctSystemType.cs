// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

/// <summary>The system a duct connector serves.</summary>
public enum DuctSystemType
{
	UndefinedSystemType = 0,
	SupplyAir = 1,
	ReturnAir = 2,
	ExhaustAir = 3,
	Fitting = 9,
	Global = 10,
	OtherAir = 11
}
