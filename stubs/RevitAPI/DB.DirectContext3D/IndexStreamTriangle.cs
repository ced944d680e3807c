// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class IndexStreamTriangle
{
	readonly IndexBuffer buffer;
	readonly int capacity;

	internal IndexStreamTriangle(IndexBuffer buffer, int capacity) { this.buffer = buffer; this.capacity = capacity; }

	public void AddTriangle(IndexTriangle triangle) => buffer.Add(capacity, triangle.Index0, triangle.Index1, triangle.Index2);
}
