// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class MeshTriangle
{
	readonly Mesh mesh;
	readonly int[] index;

	internal MeshTriangle(Mesh mesh, int[] index) { this.mesh = mesh; this.index = index; }

	public uint get_Index(int corner) => (uint)index[corner];
	public XYZ get_Vertex(int corner) => mesh.Vertices[index[corner]];
}
