// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public interface IExternalApplication
{
	Result OnStartup(UIControlledApplication application);
	Result OnShutdown(UIControlledApplication application);
}
