// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Triangles over shared vertices.</summary>
public class Mesh : GeometryObject
{
	readonly List<XYZ> vertices;
	readonly List<int[]> triangles;

	public Mesh(IEnumerable<XYZ> vertices, IEnumerable<int[]> triangles) { this.vertices = vertices.ToList(); this.triangles = triangles.ToList(); }

	public IList<XYZ> Vertices => vertices;
	public int NumTriangles => triangles.Count;
	public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
	public bool IsClosed => false;
	public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, triangles[index]);
	public Mesh get_Transformed(Transform t) => new Mesh(vertices.Select(t.OfPoint), triangles);
}
