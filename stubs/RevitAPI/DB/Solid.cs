// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A body bounded by faces; its volume is taken from the faces' triangles (divergence theorem).</summary>
public class Solid : GeometryObject
{
	public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }

	public FaceArray Faces { get; }

	/// <summary>The faces' outlines: the sides of each face's triangles that no other triangle of the face shares, each once.</summary>
	public EdgeArray Edges
	{
		get
		{
			Dictionary<string, Edge> edges = new();
			foreach (Face f in Faces)
			{
				Mesh m = f.Triangulate();
				Dictionary<(int, int), int> uses = new();
				for (int i = 0; i < m.NumTriangles; i++)
					for (int k = 0; k < 3; k++)
					{
						int a = (int)m.get_Triangle(i).get_Index(k), b = (int)m.get_Triangle(i).get_Index((k + 1) % 3);
						(int, int) key = (Math.Min(a, b), Math.Max(a, b));
						uses[key] = uses.TryGetValue(key, out int n) ? n + 1 : 1;
					}
				foreach (var side in uses.Where(u => u.Value == 1).Select(u => u.Key))
				{
					XYZ p = m.Vertices[side.Item1], q = m.Vertices[side.Item2];
					string id = string.Join("|", new[] { p.ToString(), q.ToString() }.OrderBy(s => s, StringComparer.Ordinal));
					edges.TryAdd(id, new Edge(p, q));
				}
			}
			return new EdgeArray(edges.Values);
		}
	}

	public double Volume
	{
		get
		{
			double v = 0;
			foreach (Face f in Faces)
			{
				Mesh m = f.Triangulate();
				for (int i = 0; i < m.NumTriangles; i++)
				{
					MeshTriangle t = m.get_Triangle(i);
					v += t.get_Vertex(0).DotProduct(t.get_Vertex(1).CrossProduct(t.get_Vertex(2))) / 6;
				}
			}
			return Math.Abs(v);
		}
	}

	public BoundingBoxXYZ GetBoundingBox() => new GeometryElement(new GeometryObject[] { this }).GetBoundingBox();
}
