// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A roof made from a footprint: its profile's curves, each of which may define a slope.</summary>
public class FootPrintRoof : RoofBase
{
	readonly ModelCurveArrArray profiles = new();
	readonly HashSet<ModelCurve> slopes = new();

	public FootPrintRoof() { }

	/// <summary>Off Revit: the roof on the footprint's curves (as model curves), level with its corners.</summary>
	internal static FootPrintRoof Create(Document document, CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
	{
		FootPrintRoof roof = document.AddElement(new FootPrintRoof { LevelId = level.Id });
		roof.Category = Category.GetCategory(document, BuiltInCategory.OST_Roofs);
		roof.ChangeTypeId(roofType.Id);
		footPrintToModelCurvesMapping = new ModelCurveArray();
		foreach (Curve curve in footPrint)
			footPrintToModelCurvesMapping.Append(document.AddElement(new ModelCurve { GeometryCurve = curve }));
		roof.profiles.Append(footPrintToModelCurvesMapping);
		roof.Corners = footPrint.Select(c => c.GetEndPoint(0)).ToList();
		roof.AddParameter("Base Offset From Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).Set(0.0);
		roof.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		return roof;
	}

	public ModelCurveArrArray GetProfiles() => profiles;
	public bool get_DefinesSlope(ModelCurve curve) => slopes.Contains(curve);
	public void set_DefinesSlope(ModelCurve curve, bool value) { if (value) slopes.Add(curve); else slopes.Remove(curve); }

	/// <summary>Off Revit: the roof's body, flat: its footprint down from its top (its level plus its base offset) by its type's thickness.</summary>
	public override GeometryElement get_Geometry(Options options)
	{
		double top = AboveLevel(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
		double thickness = RoofType?.GetCompoundStructure()?.GetWidth() ?? 0;
		return Slab(profiles.Size > 0 ? profiles.get_Item(0).Select(c => c.GeometryCurve) : null, top - thickness, thickness);
	}
}
