// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A floor: its boundary loops on a level, of a floor type; its height above the level is a parameter.</summary>
public class Floor : HostObject
{
	readonly List<CurveLoop> profile = new();

	public Floor() { }

	public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

	public FloorType FloorType => Document?.GetElement(GetTypeId()) as Autodesk.Revit.DB.FloorType;
	public IList<CurveLoop> GetProfile() => profile.ToList();

	public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
	{
		if (document.GetElement(floorTypeId) is not Autodesk.Revit.DB.FloorType) throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
		if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
		if (profile.Count == 0 || profile.Any(loop => loop.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
		Floor floor = document.AddElement(new Floor { LevelId = levelId });
		floor.profile.AddRange(profile);
		floor.Category = Category.GetCategory(document, BuiltInCategory.OST_Floors);
		floor.ChangeTypeId(floorTypeId);
		floor.Corners = profile[0].Select(c => c.GetEndPoint(0)).ToList();
		floor.SketchId = document.AddElement(new Sketch(profile, floor.Id)).Id;
		floor.AddParameter("Height Offset From Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(0.0);
		floor.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		return floor;
	}

	/// <summary>Off Revit: the floor's body, its sketch's boundary down from its top (its level plus its height offset) by its type's thickness.</summary>
	public override GeometryElement get_Geometry(Options options)
	{
		double top = AboveLevel(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
		double thickness = FloorType?.GetCompoundStructure()?.GetWidth() ?? 0;
		return Slab((Document?.GetElement(SketchId) as Sketch)?.Profile.FirstOrDefault(), top - thickness, thickness);
	}
}
