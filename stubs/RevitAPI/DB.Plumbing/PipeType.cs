// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public class PipeType : MEPCurveType
{
	public PipeType() { }
}
