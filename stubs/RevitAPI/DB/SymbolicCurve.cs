// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A line of a family that shows in views, not in the model's geometry.</summary>
public class SymbolicCurve : CurveElement
{
	public SymbolicCurve() { }
}
