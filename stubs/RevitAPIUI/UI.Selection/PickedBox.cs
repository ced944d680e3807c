// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

/// <summary>The two corners of a rectangle the user dragged.</summary>
public class PickedBox
{
	public PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }

	public XYZ Min { get; }
	public XYZ Max { get; }
}
