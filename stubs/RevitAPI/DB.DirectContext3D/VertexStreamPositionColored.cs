// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class VertexStreamPositionColored
{
	readonly VertexBuffer buffer;
	readonly int capacity;

	internal VertexStreamPositionColored(VertexBuffer buffer, int capacity) { this.buffer = buffer; this.capacity = capacity; }

	public void AddVertex(VertexPositionColored vertex)
	{
		if (buffer.Vertices.Count >= capacity) throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex buffer is full.");
		buffer.Vertices.Add(vertex);
	}
}
