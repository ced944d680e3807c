// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// A ceiling: its sketch of boundary loops on a level, of a ceiling type; its height above the level
/// is a parameter. Off Revit its box is a flat sheet (no thickness) at that height.
/// </summary>
public class Ceiling : Element
{
	public Ceiling() { }

	public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

	public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
	{
		if (document.GetElement(ceilingTypeId) is not CeilingType) throw new Autodesk.Revit.Exceptions.ArgumentException("ceilingTypeId is not a ceiling type.");
		if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
		if (profile.Count == 0 || profile.Any(loop => loop.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
		Ceiling ceiling = document.AddElement(new Ceiling { LevelId = levelId });
		ceiling.Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings);
		ceiling.ChangeTypeId(ceilingTypeId);
		ceiling.AddParameter("Height Offset From Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(0.0);
		ceiling.SketchId = document.AddElement(new Sketch(profile, ceiling.Id)).Id;
		return ceiling;
	}

	/// <summary>Off Revit: the box of its body; without one (no type thickness), its outline's box at its height.</summary>
	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		if (get_Geometry(null)?.GetBoundingBox() is BoundingBoxXYZ body) return body;
		if (Document?.GetElement(SketchId) is not Sketch sketch) return null;
		double z = AboveLevel(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
		List<XYZ> points = sketch.Profile.SelectMany(loop => loop.SelectMany(c => c.Tessellate())).ToList();
		return new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), z), Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), z) };
	}

	/// <summary>Off Revit: the ceiling's body, its sketch's boundary up from its height (its level plus its height offset) by its type's thickness.</summary>
	public override GeometryElement get_Geometry(Options options)
	{
		double bottom = AboveLevel(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
		return Slab((Document?.GetElement(SketchId) as Sketch)?.Profile.FirstOrDefault(), bottom, (Document?.GetElement(GetTypeId()) as CeilingType)?.GetCompoundStructure()?.GetWidth() ?? 0);
	}
}
