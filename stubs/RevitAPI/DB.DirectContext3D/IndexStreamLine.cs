// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class IndexStreamLine
{
	readonly IndexBuffer buffer;
	readonly int capacity;

	internal IndexStreamLine(IndexBuffer buffer, int capacity) { this.buffer = buffer; this.capacity = capacity; }

	public void AddLine(IndexLine line) => buffer.Add(capacity, line.Index0, line.Index1);
}
