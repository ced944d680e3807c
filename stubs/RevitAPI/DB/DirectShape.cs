// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An element that holds the geometry it is given.</summary>
public class DirectShape : Element
{
	List<GeometryObject> shape = new();

	public DirectShape(Document document) : base(document) { }

	public string ApplicationId { get; set; } = "";
	public string ApplicationDataId { get; set; } = "";

	public static DirectShape CreateElement(Document document, ElementId categoryId)
	{
		Category category = Category.GetCategory(document, categoryId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The category id is not a category a direct shape can take.");
		DirectShape shape = new DirectShape(document) { Category = category };
		shape.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		shape.AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		return shape;
	}

	/// <summary>
	/// This stub stores any geometry unchecked, unlike Revit, whose SetShape throws for shapes that
	/// fail its validity checks.
	/// </summary>
	public void SetShape(IList<GeometryObject> geometry) => shape = geometry.ToList();
	public void SetName(string name) => Name = name;

	public override GeometryElement get_Geometry(Options options) => new GeometryElement(shape);
	public override BoundingBoxXYZ get_BoundingBox(View view) => new GeometryElement(shape).GetBoundingBox();
}
