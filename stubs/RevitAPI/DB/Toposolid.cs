// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A solid of terrain on a level: its boundary (a sketch), and its top shaped by points.</summary>
public class Toposolid : HostObject
{
	public Toposolid() { }

	public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

	/// <summary>A Toposolid within the loops, its top flat at the level until shaped.</summary>
	public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId topoTypeId, ElementId levelId)
	{
		Toposolid solid = Make(document, topoTypeId, levelId, profileLoops[0].Select(c => c.GetEndPoint(0)));
		solid.SketchId = document.AddElement(new Sketch(profileLoops, solid.Id)).Id;
		return solid;
	}

	/// <summary>A Toposolid through the points: its boundary is their outline, its top shaped by all of them.</summary>
	public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
	{
		if (points.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("A Toposolid needs at least three points.");
		Level level = (Level)document.GetElement(levelId);
		Toposolid solid = Make(document, topoTypeId, levelId, points);
		solid.GetSlabShapeEditor().AddPoints(points.Select(p => new XYZ(p.X, p.Y, p.Z - level.Elevation)).ToList());
		return solid;
	}

	static Toposolid Make(Document document, ElementId topoTypeId, ElementId levelId, IEnumerable<XYZ> corners)
	{
		if (document.GetElement(topoTypeId) is not ToposolidType) throw new Autodesk.Revit.Exceptions.ArgumentException("topoTypeId is not a Toposolid type.");
		if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
		Toposolid solid = document.AddElement(new Toposolid { LevelId = levelId });
		solid.Category = Category.GetCategory(document, BuiltInCategory.OST_Toposolid);
		solid.ChangeTypeId(topoTypeId);
		solid.Corners = corners.ToList();
		solid.AddParameter("Height Offset From Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM).Set(0.0);
		return solid;
	}
}
