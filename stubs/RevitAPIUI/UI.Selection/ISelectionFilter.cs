// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public interface ISelectionFilter
{
	bool AllowElement(Element elem);
	bool AllowReference(Reference reference, XYZ position);
}
