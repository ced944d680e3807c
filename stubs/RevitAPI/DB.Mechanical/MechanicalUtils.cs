// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public static class MechanicalUtils
{
	/// <summary>Breaks the duct at the point, as PlumbingUtils.BreakCurve does pipes: a new duct of the same type, size and level takes the part past the point.</summary>
	public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak)
	{
		Duct duct = document.GetElement(ductId) as Duct ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ductId is not a duct.");
		Curve curve = ((LocationCurve)duct.Location).Curve;
		XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
		double t = (ptBreak - a).DotProduct(b - a) / (b - a).DotProduct(b - a);
		if (t <= 0 || t >= 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the duct.");
		XYZ at = a + (b - a) * t;
		Connector far = duct.ConnectorManager.Lookup(1);
		List<Connector> farRefs = far.AllRefs.ToList();
		foreach (Connector c in farRefs) far.DisconnectFrom(c);
		Duct rest = Duct.Create(document, duct.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId(), duct.GetTypeId(), duct.LevelId, at, b);
		foreach (Parameter p in duct.Parameters)
			if (p.StorageType == StorageType.Double) rest.get_Parameter(p.BuiltInParameter)?.Set(p.AsDouble());
			else if (p.StorageType == StorageType.String && p.AsString() != null) rest.get_Parameter(p.BuiltInParameter)?.Set(p.AsString());
		((LocationCurve)duct.Location).Curve = Line.CreateBound(a, at);
		foreach (Connector c in farRefs) rest.ConnectorManager.Lookup(1).ConnectTo(c);
		return rest.Id;
	}
}
