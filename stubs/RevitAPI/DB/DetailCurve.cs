// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A line drawn in one view.</summary>
public class DetailCurve : CurveElement
{
	public DetailCurve() { }
}
