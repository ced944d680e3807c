// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public class CableTray : MEPCurve
{
	public CableTray() { }

	public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
	{
		if (document.GetElement(cableTrayTypeId) is not CableTrayType) throw new Autodesk.Revit.Exceptions.ArgumentException("cableTrayTypeId is not a cable tray type.");
		return new CableTray().Made<CableTray>(document, cableTrayTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_CableTray, 1.0 / 3, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
	}

	protected override Domain ConnectorDomain => Domain.DomainCableTrayConduit;
}
