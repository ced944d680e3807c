// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>Vertices for the graphics card; off Revit kept in a list while mapped.</summary>
public class VertexBuffer : IDisposable
{
	readonly int sizeInFloats;
	internal readonly List<VertexPositionColored> Vertices = new();
	bool mapped, disposed;

	public VertexBuffer(int sizeInFloats) { this.sizeInFloats = sizeInFloats; }

	public bool IsValid() => !disposed && sizeInFloats > 0;
	public void Map(int sizeInFloats) { Vertices.Clear(); mapped = true; }
	public void Unmap() => mapped = false;

	public VertexStreamPositionColored GetVertexStreamPositionColored()
		=> mapped ? new VertexStreamPositionColored(this, sizeInFloats / VertexPositionColored.GetSizeInFloats()) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");

	public void Dispose() => disposed = true;
}
