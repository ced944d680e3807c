// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class SolidUtils
{
	public static Solid CreateTransformed(Solid solid, Transform transform) =>
		new Solid(solid.Faces.Select(f => new Face(f.Triangulate().get_Transformed(transform))));
}
