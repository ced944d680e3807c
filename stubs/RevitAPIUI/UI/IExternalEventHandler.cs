// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public interface IExternalEventHandler
{
	void Execute(UIApplication app);
	string GetName();
}
