// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Grid : Element
{
	public Grid() { }

	protected override Type NameScope => typeof(Grid);

	public Curve Curve { get; private set; }

	/// <summary>A grid on the line, named with the next free number.</summary>
	public static Grid Create(Document document, Line line)
	{
		Grid grid = document.AddElement(new Grid { Curve = line, Location = new LocationCurve(line) });
		grid.Category = Category.GetCategory(document, BuiltInCategory.OST_Grids);
		int n = 1;
		while (document.AllElements.Any(e => e is Grid && e != grid && e.Name == n.ToString())) n++;
		grid.Name = n.ToString();
		return grid;
	}

	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
		return new BoundingBoxXYZ { Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)) };
	}
}
