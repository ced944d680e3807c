// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

/// <summary>The system an electrical connector serves.</summary>
public enum ElectricalSystemType
{
	UndefinedSystemType = 0,
	Data = 1,
	PowerCircuit = 2,
	PowerBalanced = 3,
	PowerUnBalanced = 4,
	Telephone = 5,
	Security = 6,
	FireAlarm = 7,
	NurseCall = 8,
	Controls = 9,
	Communication = 10
}
