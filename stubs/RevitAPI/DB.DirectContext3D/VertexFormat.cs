// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class VertexFormat : IDisposable
{
	bool disposed;

	public VertexFormat(VertexFormatBits vertexFormatBits) { Bits = vertexFormatBits; }

	public VertexFormatBits Bits { get; }
	public bool IsValid() => !disposed;
	public void Dispose() => disposed = true;
}
