// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A wall along a curve, of a wall type, on a level; its constraints are parameters.</summary>
public class Wall : Element
{
	public Wall() { }

	public WallType WallType
	{
		get => Document?.GetElement(GetTypeId()) as Autodesk.Revit.DB.WallType;
		set => ChangeTypeId(value.Id);
	}

	public double Width => WallType?.Width ?? 0;
	/// <summary>The grid of a curtain wall; null for other walls.</summary>
	public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid(this) : null;
	public bool Flipped { get; private set; }

	/// <summary>The wall's exterior side: square to its line, on the left of its direction (the other way when flipped).</summary>
	public XYZ Orientation
	{
		get
		{
			XYZ side = Location is LocationCurve { Curve: Line line } ? XYZ.BasisZ.CrossProduct(line.Direction).Normalize() : XYZ.BasisY;
			return Flipped ? side.Negate() : side;
		}
	}
	public bool StructuralUsage { get; private set; }

	/// <summary>A wall of the type on the curve; base on the level plus the offset, unconnected height.</summary>
	public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
	{
		if (document.GetElement(wallTypeId) is not Autodesk.Revit.DB.WallType) throw new ArgumentException("wallTypeId is not a wall type.");
		if (document.GetElement(levelId) is not Level) throw new ArgumentException("levelId is not a level.");
		if (height <= 0) throw new ArgumentException("The height must be positive.");
		Wall wall = document.AddElement(new Wall { Location = new LocationCurve(curve), LevelId = levelId, Flipped = flip, StructuralUsage = structural });
		wall.Category = Category.GetCategory(document, BuiltInCategory.OST_Walls);
		wall.ChangeTypeId(wallTypeId);
		wall.AddParameter("Base Constraint", StorageType.ElementId, null, BuiltInParameter.WALL_BASE_CONSTRAINT).Set(levelId);
		wall.AddParameter("Base Offset", StorageType.Double, SpecTypeId.Length, BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
		wall.AddParameter("Top Constraint", StorageType.ElementId, null, BuiltInParameter.WALL_HEIGHT_TYPE).Set(ElementId.InvalidElementId);
		wall.AddParameter("Top Offset", StorageType.Double, SpecTypeId.Length, BuiltInParameter.WALL_TOP_OFFSET).Set(0.0);
		wall.AddParameter("Unconnected Height", StorageType.Double, SpecTypeId.Length, BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height);
		wall.AddParameter("Room Bounding", StorageType.Integer, null, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).Set(1);
		wall.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		wall.AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		return wall;
	}

	/// <summary>Off Revit: the wall's body, a box along its straight line, its width across, from its base up its unconnected height.</summary>
	public override GeometryElement get_Geometry(Options options)
	{
		if (Location is not LocationCurve { Curve: Line line } || Width <= 0) return null;
		double bottom = AboveLevel(BuiltInParameter.WALL_BASE_OFFSET);
		XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1), across = XYZ.BasisZ.CrossProduct(b - a).Normalize() * (Width / 2);
		List<XYZ> corners = new[] { a - across, b - across, b + across, a + across }.Select(p => new XYZ(p.X, p.Y, bottom)).ToList();
		CurveLoop loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
		double height = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
		return new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height) });
	}

	public override BoundingBoxXYZ get_BoundingBox(View view) => get_Geometry(null)?.GetBoundingBox();
}
