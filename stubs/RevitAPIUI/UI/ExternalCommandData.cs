// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class ExternalCommandData
{
	public ExternalCommandData(UIApplication application) { Application = application; }

	public UIApplication Application { get; }
	public View View => Application.ActiveUIDocument?.Document.ActiveView;
}
