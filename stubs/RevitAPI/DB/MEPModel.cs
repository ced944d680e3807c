// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class MEPModel
{
	internal MEPModel(ConnectorManager manager) { ConnectorManager = manager; }

	public ConnectorManager ConnectorManager { get; }
}
