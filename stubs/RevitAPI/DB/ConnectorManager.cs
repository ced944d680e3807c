// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ConnectorManager
{
	internal ConnectorManager(Element owner, List<Connector> connectors) { Owner = owner; Connectors = new ConnectorSet(connectors); }

	public Element Owner { get; }
	public ConnectorSet Connectors { get; }
	public Connector Lookup(int index) => Connectors.FirstOrDefault(c => c.Id == index);
}
