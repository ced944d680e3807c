// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class EdgeArray : IEnumerable<Edge>
{
	readonly List<Edge> edges;

	internal EdgeArray(IEnumerable<Edge> edges) { this.edges = edges.ToList(); }

	public int Size => edges.Count;
	public bool IsEmpty => edges.Count == 0;
	public Edge get_Item(int index) => edges[index];
	public IEnumerator<Edge> GetEnumerator() => edges.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
