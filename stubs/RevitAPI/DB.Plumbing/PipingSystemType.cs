// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public class PipingSystemType : MEPSystemType
{
	public PipingSystemType() { }
	public PipingSystemType(Document document) : base(document) { }
}
