// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Architecture;

/// <summary>A toposurface: a set of ground points. Its points change only inside a TopographyEditScope.</summary>
public class TopographySurface : Element
{
	readonly List<XYZ> points = new();

	public TopographySurface() { }

	internal bool Editing { get; set; }

	public static TopographySurface Create(Document document, IList<XYZ> points)
	{
		if (points.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("A toposurface needs at least three points.");
		TopographySurface surface = document.AddElement(new TopographySurface());
		surface.Category = Category.GetCategory(document, BuiltInCategory.OST_Topography);
		surface.points.AddRange(points);
		return surface;
	}

	public IList<XYZ> GetPoints() => points.ToList();

	public void AddPoints(IList<XYZ> points) { Check(); this.points.AddRange(points); }

	public void DeletePoints(IList<XYZ> points) { Check(); this.points.RemoveAll(p => points.Contains(p)); }

	public void ChangePointElevation(XYZ point, double elevation)
	{
		Check();
		int index = points.IndexOf(point);
		if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not one of the surface's.");
		points[index] = new XYZ(point.X, point.Y, elevation);
	}

	void Check()
	{
		if (!Editing) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The toposurface is not in an edit scope.");
	}
}
