// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public class Duct : MEPCurve
{
	public Duct() { }

	public bool IsPlaceholder { get; set; }

	/// <summary>A duct of the type and system between the points, on the level: round types get a diameter, the others width and height.</summary>
	public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ point1, XYZ point2)
	{
		if (document.GetElement(systemTypeId) is not MechanicalSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a duct system type.");
		if (document.GetElement(ductTypeId) is not Autodesk.Revit.DB.Mechanical.DuctType type) throw new Autodesk.Revit.Exceptions.ArgumentException("ductTypeId is not a duct type.");
		Duct duct = type.Shape == ConnectorProfileType.Round
			? new Duct().Made<Duct>(document, ductTypeId, levelId, point1, point2, BuiltInCategory.OST_DuctCurves, 1, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
			: new Duct().Made<Duct>(document, ductTypeId, levelId, point1, point2, BuiltInCategory.OST_DuctCurves, 1, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
		duct.AddSystem(systemTypeId, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
		return duct;
	}

	protected override Domain ConnectorDomain => Domain.DomainHvac;

	public DuctType DuctType
	{
		get => Document?.GetElement(GetTypeId()) as DuctType;
		set => ChangeTypeId(value.Id);
	}
}
