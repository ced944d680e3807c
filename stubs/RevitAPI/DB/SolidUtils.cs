// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class SolidUtils
{
	/// <summary>A copy of the solid moved by the transform: a flat face stays a PlanarFace, and each face keeps its material.</summary>
	public static Solid CreateTransformed(Solid solid, Transform transform) =>
		new Solid(solid.Faces.Select(f =>
		{
			Face moved = f is PlanarFace p ? new PlanarFace(p.Corners.Select(transform.OfPoint).ToList()) : new Face(f.Triangulate().get_Transformed(transform));
			moved.MaterialElementId = f.MaterialElementId;
			return moved;
		}));
}
