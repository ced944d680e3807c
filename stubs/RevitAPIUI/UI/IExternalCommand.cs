// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public interface IExternalCommand
{
	Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}
