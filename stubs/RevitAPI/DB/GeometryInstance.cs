// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A family's geometry placed by a transform.</summary>
public class GeometryInstance : GeometryObject
{
	readonly GeometryElement symbol;

	public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { symbol = symbolGeometry; Transform = transform; }

	public Transform Transform { get; }
	public GeometryElement GetSymbolGeometry() => symbol;
	public GeometryElement GetInstanceGeometry() => new GeometryElement(symbol.Select(o => o switch
	{
		Mesh m => (GeometryObject)m.get_Transformed(Transform),
		Solid s => SolidUtils.CreateTransformed(s, Transform),
		_ => o
	}));
}
