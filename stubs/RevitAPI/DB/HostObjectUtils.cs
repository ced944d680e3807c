// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class HostObjectUtils
{
	/// <summary>The upward faces of a floor's, roof's or Toposolid's body.</summary>
	public static IList<Reference> GetTopFaces(HostObject hostObject) =>
		(hostObject.get_Geometry(new Options()) ?? new GeometryElement(Array.Empty<GeometryObject>())).OfType<Solid>()
			.SelectMany(solid => solid.Faces.OfType<PlanarFace>())
			.Where(face => face.FaceNormal.Z > 0.001)
			.Select(face => new Reference(hostObject) { GeometryObject = face })
			.ToList();

	/// <summary>The faces of a wall on one side: the faces of its body facing its exterior (or its interior) side.</summary>
	public static IList<Reference> GetSideFaces(Element hostObject, ShellLayerType shellLayerType)
	{
		if (hostObject is not Wall wall) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a wall has side faces.");
		XYZ side = shellLayerType == ShellLayerType.Exterior ? wall.Orientation : wall.Orientation.Negate();
		return (wall.get_Geometry(new Options()) ?? new GeometryElement(Array.Empty<GeometryObject>())).OfType<Solid>()
			.SelectMany(solid => solid.Faces.OfType<PlanarFace>())
			.Where(face => face.FaceNormal.DotProduct(side) > 0.999)
			.Select(face => new Reference(wall) { GeometryObject = face })
			.ToList();
	}
}
