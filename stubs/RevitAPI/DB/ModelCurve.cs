// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A model line (or arc…) drawn in the model, as a sketch's curve or on its own.</summary>
public class ModelCurve : CurveElement
{
	public ModelCurve() { }
}
