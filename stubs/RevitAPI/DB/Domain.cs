// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum Domain
{
	DomainUndefined = 0,
	DomainHvac = 1,
	DomainElectrical = 2,
	DomainPiping = 3,
	DomainCableTrayConduit = 4
}
