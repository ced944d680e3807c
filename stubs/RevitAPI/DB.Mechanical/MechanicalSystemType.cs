// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public class MechanicalSystemType : MEPSystemType
{
	public MechanicalSystemType() { }
	public MechanicalSystemType(Document document) : base(document) { }
}
