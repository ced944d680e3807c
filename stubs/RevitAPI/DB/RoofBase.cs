// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class RoofBase : HostObject
{
	public RoofBase() { }

	public RoofType RoofType => Document?.GetElement(GetTypeId()) as RoofType;
}
