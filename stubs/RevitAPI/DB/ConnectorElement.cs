// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB;

/// <summary>
/// A connector of a family document, hosted on a planar face: it sits at the face's centre and points
/// along its normal. Document.LoadFamily gives the family's types a connector for each.
/// </summary>
public class ConnectorElement : Element
{
	public ConnectorElement() { }

	public XYZ Origin { get; private set; }
	public XYZ Direction { get; private set; }
	public Domain Domain { get; private set; }
	public ConnectorElement LinkedConnector { get; private set; }

	public static ConnectorElement CreatePipeConnector(Document document, PipeSystemType pipeSystemType, Reference planarFace) =>
		Create(document, planarFace, Domain.DomainPiping);

	public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType ductSystemType, ConnectorProfileType profileType, Reference planarFace) =>
		Create(document, planarFace, Domain.DomainHvac);

	public static ConnectorElement CreateElectricalConnector(Document document, ElectricalSystemType electricalSystemType, Reference planarFace) =>
		Create(document, planarFace, Domain.DomainElectrical);

	static ConnectorElement Create(Document document, Reference planarFace, Domain domain)
	{
		if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Connectors are made in a family document.");
		if (planarFace?.Face is not PlanarFace face) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a planar face.");
		IList<XYZ> corners = face.Triangulate().Vertices;
		ConnectorElement connector = document.AddElement(new ConnectorElement
		{
			Origin = corners.Aggregate(XYZ.Zero, (sum, p) => sum + p) / corners.Count,
			Direction = face.FaceNormal,
			Domain = domain
		});
		if (domain != Domain.DomainElectrical) connector.AddParameter("Diameter", StorageType.Double, SpecTypeId.Length, BuiltInParameter.CONNECTOR_DIAMETER).Set(corners.Max(p => p.DistanceTo(connector.Origin)) * 2);
		if (domain == Domain.DomainPiping) connector.AddParameter("Flow Direction", StorageType.Integer, null, BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM).Set(0);
		return connector;
	}

	public void SetLinkedConnectorElement(ConnectorElement otherConnector) => LinkedConnector = otherConnector;
}
