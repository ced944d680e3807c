// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class TessellatedShapeBuilderResult
{
	readonly List<GeometryObject> objects;

	internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects) { Outcome = outcome; this.objects = objects; }

	public TessellatedShapeBuilderOutcome Outcome { get; }
	public IList<GeometryObject> GetGeometricalObjects() => objects;
}
