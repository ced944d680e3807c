// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public class Conduit : MEPCurve
{
	public Conduit() { }

	public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
	{
		if (document.GetElement(conduitTypeId) is not ConduitType) throw new Autodesk.Revit.Exceptions.ArgumentException("conduitTypeId is not a conduit type.");
		return new Conduit().Made<Conduit>(document, conduitTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_Conduit, 1.0 / 12, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
	}

	protected override Domain ConnectorDomain => Domain.DomainCableTrayConduit;
}
